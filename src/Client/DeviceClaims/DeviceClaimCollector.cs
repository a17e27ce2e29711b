using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Base.Types;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Utility;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Handles all claims related constant values
    /// </summary>
    public static class DeviceClaimCollector
    {
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameService = "isService";
        private const string NameClientType = "clientType";

        /// <summary>
        /// Main key of the managed app config.
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config";

        /// <summary>
        /// Controller url from managed app config.
        /// </summary>
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Claim keys to migrate
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string>
        {
            "reason"
        };

        /// <summary>
        /// Checks if current client type is a service.
        /// </summary>
        /// <param name="clientType">Client Type.</param>
        /// <returns>
        /// Whether given client type is a service or not.
        /// </returns>
        public static bool IsService(this ClientType clientType)
        {
            // The set is rebuilt on every call. Only Headless, Sso and Iot count as services;
            // every other client type returns false.
            HashSet<ClientType> serviceTypes = new HashSet<ClientType>{
                ClientType.Headless,
                ClientType.Sso,
                ClientType.Iot
            };
            return serviceTypes.Contains(clientType);
        }

        /// <summary>
        /// Get static system claims as a comparable dictionary, used for forming an untrusted claims token.
        /// </summary>
        /// <param name="systemInformationProvider">The <see cref="ISystemInformationProvider"/> for platform specific
        /// details about the local system.</param>
        /// <param name="clientType">The client type.</param>
        /// <returns>The system claims.</returns>
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            // The provider's custom entries form the base. Add throws ArgumentException on a
            // duplicate key, so custom entries must not use any of the fixed claim names added
            // below.
            var claims = systemInformationProvider.GetCustomSystemInformation() ?? new Dictionary<string, object>();

            var admin = systemInformationProvider.IsAdmin();
            claims.Add(NameAdminClaim, admin);

            var clientVersion = systemInformationProvider.GetClientVersion();
            claims.Add(NameClientVersion, clientVersion);

            var os = systemInformationProvider.OsInformation;
            claims.Add(NameOs, os);

            var locale = systemInformationProvider.GetLocale();
            claims.Add(NameLocale, locale);

            var fwEnabled = systemInformationProvider.IsFirewallEnabled();
            claims.Add(NameFirewallEnabled, fwEnabled);

            var macAddress = systemInformationProvider.MacAddresses;
            claims.Add(NameMacAddresses, macAddress);

            var clientIps = GetClientIps();
            claims.Add(NameClientIps, clientIps);

            // The enum name is lower-cased, so ClientType.Headless is sent as "headless".
            claims.Add(NameClientType, clientType.ToString().ToLower());

            // This is derived from the same client type as the claim above, so the two claims
            // always agree.
            claims.Add(NameService, clientType.IsService());

            return new ComparableDictionary(claims);
        }

        /// <summary>
        /// Gets the predefined on demand claims value by it's name.
        /// Returns null when claim fetch fails.
        /// </summary>
        /// <param name="onDemandClaimProvider">The provider that performs the checks</param>
        /// <param name="onDemandClaim">The requested on demand claim</param>
        /// <returns>The claim value, or null</returns>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                // An unknown command leaves the switch and returns null, the same result as a
                // failed check.
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        // The "path" and "name" parameters are read inside the try, so a missing
                        // parameter is logged and returns null like any other failure.
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        return onDemandClaimProvider.ProcessList();
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                }
            }
            catch (Exception exception)
            {
                // Only the exception message is logged. The caller just sees null.
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {exception.Message}");
            }

            // Null covers both an unknown command and a failed check, so callers cannot tell them
            // apart.
            return null;
        }

        /// <summary>
        /// Updates the old claims token with the latest system information and migrates some claims.
        /// </summary>
        /// <param name="systemInformationProvider">The system information provider</param>
        /// <param name="oldToken">Old renewed claims token</param>
        /// <param name="clientType">The client type</param>
        /// <returns>The new renewed and migrated claims token</returns>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, ClientType clientType)
        {
            // The token starts empty. Only the current system claims and the keys in MigrateKeys
            // carry over, and every other claim in the old token is dropped.
            var claimsToken = new UntrustedClaimsToken();
            var systemClaims = GetSystemClaims(systemInformationProvider, clientType);
            claimsToken.AddClaims(systemClaims);

            // Migrated keys are added after the system claims. A key missing from the old token is
            // skipped, not added as null.
            foreach (var key in MigrateKeys)
            {
                if (oldToken.Plain.ContainsKey(key))
                {
                    claimsToken.AddClaim(key, oldToken.Plain[key]);
                }
            }

            return claimsToken;
        }

        /// <summary>
        /// Get all IP addresses of the network cards that are up, except loopback, IPv6 link-local and 169.254.0.0/16
        /// </summary>
        /// <returns>Each distinct IP address once, as a string</returns>
        private static ComparableList GetClientIps()
        {
            var ipAddresses = new List<String>();
            foreach (var networkCard in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkCard.OperationalStatus == OperationalStatus.Up)
                {
                    ipAddresses.AddRange(
                        from ipInfo in networkCard.GetIPProperties().UnicastAddresses
                        where !ipInfo.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(ipInfo.Address) && !ipInfo.Address.ToString().StartsWith("169.254.")
                        select ipInfo.Address.ToString());
                }
            }

            // The same address can appear on more than one card. Distinct keeps one copy of each.
            return new ComparableList(ipAddresses.Distinct().ToList());
        }

        /// <summary>
        /// Return the MAC addresses of all network cards that have one
        /// </summary>
        /// <returns>The MAC addresses</returns>
        public static ComparableList GetMacAddresses()
        {
            // Cards without a hardware address, such as loopback, give an empty string and are
            // skipped. Cards that are down are still included, unlike in GetClientIps.
            return new ComparableList(from nic in NetworkInterface.GetAllNetworkInterfaces() where !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) select nic.GetPhysicalAddress().ToString());
        }

        /// <summary>
        /// Device claims based on serverside stored Managed App Config data.
        /// </summary>
        /// <returns>Device claims.</returns>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            Dictionary<string, object> claims = new Dictionary<string, object>();
            var managedConfig = settingsManager.ManagedAppConfig;
            // A null or empty stored config yields an empty dictionary.
            if (!string.IsNullOrEmpty(managedConfig))
            {
                try
                {
                    // The config must be a flat JSON object whose values are all strings.
                    var configObject = Utility.Json.Serializer.ToObject<Dictionary<string, string>>(managedConfig);
                    foreach (var configKey in configObject.Keys)
                    {
                        // Keys with the "ag_" prefix, such as ag_config and ag_url, are settings,
                        // not claims. The check is case sensitive, so "AG_url" would become a
                        // claim.
                        if (!configKey.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            claims.Add(configKey, configObject[configKey]);
                        }
                    }
                }
                catch (FormatException e)
                {
                    // Only FormatException is handled here. Any other exception reaches the
                    // caller.
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }
            return claims;
        }

        /// <summary>
        /// Process the device claims managed app config into internal settings.
        /// And completes the one-time scope provision.
        /// </summary>
        /// <param name="settingsManager">Client settings manager.</param>
        /// <param name="provisionedConfig">Managed config from the response.</param>
        /// <param name="enforced">The updated managed config provision was obliged or not.</param>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                // An empty config leaves the previously stored config and controller url
                // unchanged.
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }
                Log.Info("Loading managed app config: " + provisionedConfig);
                
                // For optional config sets, do not reprocess that has been already done
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
                {
                    return;
                }

                var configValues = Utility.Json.Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                // When the key is absent, ctrlUrl stays null and the controller url is left alone.
                configValues.TryGetValue(ManagedAppConfigControllerUrl, out var ctrlUrl);
                if (!string.IsNullOrEmpty(ctrlUrl))
                {
                    Log.Info("Loading managed controller url: " + ctrlUrl);
                    // A relative or malformed url throws UriFormatException. The outer catch logs
                    // it, and the config is then not stored.
                    var controllerUrl = new Uri(ctrlUrl);
                    if (controllerUrl.IsWellFormedOriginalString() && settingsManager.ControllerUrl != controllerUrl)
                    {
                        settingsManager.ControllerUrl = controllerUrl;
                    }
                    else
                    {
                        Log.Error("Invalid controller url in app config: " + ctrlUrl);
                    }
                }

                // Store notify config data provisioned.
                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Invalid managed app config: {e}");
            }
        }
    }
}
