/*
 * Data contract for one ringfence rule entry, serialized under the member names given in its
 * attributes. It has value equality, so two entries built from the same rule data compare equal.
 * Equals and GetHashCode use the same six members, so equal contracts also hash alike in sets or
 * as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Provider.Contracts
{
    [DataContract]
    public class RingfenceContract
    {
        [DataMember(Name = "name")]
        public String Name;
        [DataMember(Name = "action")]
        public string Action { get; set; }
        [DataMember(Name = "protocol")]
        public string Protocol { get; set; }
        [DataMember(Name = "direction")]
        public string Direction { get; set; }
        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }
        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }

        /// <summary>
        /// Hosts and Ports are compared by content and in order.
        /// </summary>
        private bool Equals(RingfenceContract other)
        {
            // Each list matches when both refer to the same object, which includes both being
            // null, or when both are non-null with equal elements in the same order; a null list
            // and an empty list are unequal.
            return string.Equals(Name, other.Name) && string.Equals(Action, other.Action) && string.Equals(Protocol, other.Protocol) && string.Equals(Direction, other.Direction) &&
                   (Hosts == other.Hosts || Hosts != null && other.Hosts != null && Hosts.SequenceEqual(other.Hosts)) &&
                   (Ports == other.Ports || Ports != null && other.Ports != null && Ports.SequenceEqual(other.Ports));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type must match, so an instance of a derived type never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((RingfenceContract) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Action != null ? Action.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Direction != null ? Direction.GetHashCode() : 0);
                // Each list is folded element by element with the same multiplier, so element
                // order changes the hash just as it does in Equals; null elements add 0.
                hashCode = (hashCode * 397) ^ (Hosts != null ? Hosts.Aggregate(0, (h, host) => (h * 397) ^ (host?.GetHashCode() ?? 0)) : 0);
                hashCode = (hashCode * 397) ^ (Ports != null ? Ports.Aggregate(0, (h, port) => (h * 397) ^ (port?.GetHashCode() ?? 0)) : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return $"{nameof(Name)}: {Name}, {nameof(Action)}: {Action}, {nameof(Protocol)}: {Protocol}, {nameof(Direction)}: {Direction}, {nameof(Hosts)}: {Hosts}, {nameof(Ports)}: {Ports}";
        }

    }
}
