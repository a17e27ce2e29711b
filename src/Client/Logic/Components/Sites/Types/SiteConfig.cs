/*
 * Defines the serialized tunnel configuration. SiteConfig holds connection-wide settings such as
 * certificates, DNS, controllers and ringfence rules, plus a list of Site entries, each with its
 * gateways and routes. DataMember names map each field to its serialized key. Both types implement
 * value equality over their serialized fields, comparing lists element by element in order. Hash
 * codes are built from the same fields, so equal values hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Value type whose readonly fields are set together by the constructor.
    /// </summary>
    [DataContract]
    public struct Site
    {
        [DataMember(Name = "id")]
        public readonly string Id;

        [DataMember(Name = "ip4", EmitDefaultValue = false)]
        public readonly string AllocatedIpv4;
        
        [DataMember(Name = "ip6", EmitDefaultValue = false)]
        public readonly string AllocatedIpv6;

        [DataMember(Name = "gateways")]
        public readonly List<Gateway.Types.Gateway> Gateways;

        [DataMember(Name = "entitlement-based-routing")]
        public readonly bool EntitlementBasedRouting;

        [DataMember(Name = "routes")]
        public readonly List<string> Routes;

        [DataMember(Name = "excluded-routes")]
        public readonly List<string> ExcludedRoutes;
        
        [DataMember(Name = "spa")]
        public readonly SpaConfigWithMode SpaConfigWithMode;

        public Site(string id, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Id = id;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        public override string ToString()
        {
            // Lists are rendered through ToArrayString; SpaConfigWithMode is not part of the text.
            return $"Gateways: {Gateways.ToArrayString()}, EntitlementBasedRouting: {EntitlementBasedRouting}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, Id: {Id}";
        }

        public static bool operator ==(Site a, Site b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Site a, Site b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Lists compare by order and content, so the same routes in a different order make two
        /// sites unequal; SpaConfigWithMode is compared with object.Equals.
        /// </summary>
        private bool Equals(Site other)
        {
            return string.Equals(Id, other.Id) && AllocatedIpv4 == other.AllocatedIpv4  && AllocatedIpv6 == other.AllocatedIpv6 && ExcludedRoutes.SequenceEqual(other.ExcludedRoutes)  && Gateways.SequenceEqual(other.Gateways)  && EntitlementBasedRouting == other.EntitlementBasedRouting  && Routes.SequenceEqual(other.Routes) && Equals(SpaConfigWithMode, other.SpaConfigWithMode);
        }

        public override bool Equals(object obj)
        {
            // Null, or any object that is not a boxed Site, is unequal.
            if (!(obj is Site))
                return false;

            return Equals((Site)obj);
        }
        
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                int hashCode = (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (AllocatedIpv4 != null ? AllocatedIpv4.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (AllocatedIpv6 != null ? AllocatedIpv6.GetHashCode() : 0);
                // Each list folds in order: for items x and y the result is
                // ((0*397)^h(x))*397^h(y), so order affects the hash just as it does
                // SequenceEqual. A null list and an empty list both give 0.
                hashCode = (hashCode * 397) ^ (Gateways != null ? Gateways.Aggregate(0, (h, g) => (h * 397) ^ g.GetHashCode()) : 0);
                hashCode = (hashCode * 397) ^ EntitlementBasedRouting.GetHashCode();
                hashCode = (hashCode * 397) ^ (Routes != null ? Routes.Aggregate(0, (h, r) => (h * 397) ^ (r?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode * 397) ^ (ExcludedRoutes != null ? ExcludedRoutes.Aggregate(0, (h, r) => (h * 397) ^ (r?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode * 397) ^ (SpaConfigWithMode != null ? SpaConfigWithMode.GetHashCode() : 0);
                
                return hashCode;
            }
        }
    }

    [DataContract]
    public class SiteConfig
    {
        /// <summary>
        /// Included in equality and hashing but printed as * by ToString.
        /// </summary>
        [DataMember(Name = "clientp12")]
        public string ClientCertificateP12;

        [DataMember(Name = "cacert")]
        public string CaCert;

        [DataMember(Name = "sites")]
        public readonly List<Site> Sites;

        [DataMember(Name = "id")]
        public readonly string Id;

        [DataMember(Name = "dns-servers")]
        public List<string> DnsServers;

        [DataMember(Name = "dns-search-domains")]
        public List<string> DnsSearchDomains;

        [DataMember(Name = "controllers")]
        public List<string> Controllers;

        [DataMember(Name = "block-local-dns")]
        public bool BlockLocalDnsRequests;

        [DataMember(Name = "ringfence-rules")]
        public List<RingfenceContract> RingfenceRules;

        [DataMember(Name = "verify-firewall")]
        public bool VerifyFirewall;

        [DataMember(Name = "verify-routes")]
        public bool VerifyRoutes;

        public SiteConfig() : this(new List<Site>())
        {
        }

        /// <summary>
        /// Fills defaults so these fields are not null: Id gets a fixed value, the certificate
        /// strings are empty, and the DNS and controller lists are empty. RingfenceRules stays
        /// null.
        /// </summary>
        public SiteConfig(List<Site> vpns)
        {
            Id = "staticid";
            ClientCertificateP12 = "";
            CaCert = "";
            Sites = vpns;
            DnsServers = new List<string>();
            DnsSearchDomains = new List<string>();
            Controllers = new List<string>();
        }

        public override string ToString()
        {
            return $"ClientCertificateP12: *, CaCert: {CaCert}, Sites: {Sites.ToArrayString()}, Id: {Id}, DnsServers: {DnsServers.ToArrayString()}, " +
                   $"DnsSearchDomains: {DnsSearchDomains.ToArrayString()}, Controllers: {Controllers.ToArrayString()}, BlockLocalDnsRequests: {BlockLocalDnsRequests}, " +
                   $"RingfenceRules: {RingfenceRules.ToArrayString()}, VerifyFirewall: {VerifyFirewall}, VerifyRoutes: {VerifyRoutes}";
        }

        public SiteConfig Clone()
        {
            return new SiteConfig(new List<Site>(Sites));
        }

        public static bool operator ==(SiteConfig a, SiteConfig b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (a is null || b is null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(SiteConfig a, SiteConfig b)
        {
            return !(a == b);
        }

        protected bool Equals(SiteConfig other)
        {
            // RingfenceRules match when both sides are null or the same instance; the other lists
            // are compared in order with SequenceEqual.
            return BlockLocalDnsRequests.Equals(other.BlockLocalDnsRequests) &&
                   (RingfenceRules == other.RingfenceRules || RingfenceRules != null && other.RingfenceRules != null && RingfenceRules.SequenceEqual(other.RingfenceRules)) &&
                   ClientCertificateP12 == other.ClientCertificateP12 &&
                   CaCert == other.CaCert &&
                   Sites.SequenceEqual(other.Sites) &&
                   Id == other.Id &&
                   DnsServers.SequenceEqual(other.DnsServers) &&
                   DnsSearchDomains.SequenceEqual(other.DnsSearchDomains) &&
                   Controllers.SequenceEqual(other.Controllers) &&
                   VerifyFirewall.Equals(other.VerifyFirewall) &&
                   VerifyRoutes.Equals(other.VerifyRoutes);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so an instance of a subclass never equals a
            // plain SiteConfig.
            if (obj.GetType() != GetType()) return false;
            return Equals((SiteConfig) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = ClientCertificateP12 != null ? ClientCertificateP12.GetHashCode() : 0;
                hashCode = (hashCode*397) ^ (CaCert != null ? CaCert.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Sites != null ? Sites.Aggregate(0, (h, site) => (h*397) ^ site.GetHashCode()) : 0);
                hashCode = (hashCode*397) ^ (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (DnsServers != null ? DnsServers.Aggregate(0, (h, d) => (h*397) ^ (d?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode*397) ^ (DnsSearchDomains != null ? DnsSearchDomains.Aggregate(0, (h, d) => (h*397) ^ (d?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode*397) ^ (Controllers != null ? Controllers.Aggregate(0, (h, c) => (h*397) ^ (c?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode*397) ^ BlockLocalDnsRequests.GetHashCode();
                hashCode = (hashCode*397) ^ (RingfenceRules != null ? RingfenceRules.Aggregate(0, (h, r) => (h*397) ^ (r?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode*397) ^ VerifyFirewall.GetHashCode();
                hashCode = (hashCode*397) ^ VerifyRoutes.GetHashCode();
                return hashCode;
            }
        }
    }
}
