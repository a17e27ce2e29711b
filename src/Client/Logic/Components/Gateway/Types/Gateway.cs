/*
 * Value type describing one gateway endpoint, serialized through data-contract member names.
 * Equality and hashing cover all four fields, so two instances with equal fields compare and hash
 * alike.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public struct Gateway
    {
        [DataMember(Name = "id")] public readonly string Id;

        [DataMember(Name = "address")] public readonly string Address;

        [DataMember(Name = "protocol")] public readonly string Protocol;

        [DataMember(Name = "weight")] public readonly int Weight;

        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        /// <summary>
        /// string.Equals compares ordinally, and two null strings count as equal.
        /// </summary>
        private bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) &&
                   string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            if (obj is not Gateway)
            {
                return false;
            }

            return Equals((Gateway) obj);
        }

        /// <summary>
        /// Null strings contribute 0. For example, Weight 1 with all three strings null gives
        /// 1*397=397, then 397*397=157609, then 157609*397=62570773.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

#nullable disable
        /*
         * Ignore warnings from this area
         * The annotations will break ABI: compatibility for dll files
         */
        public static bool operator ==(Gateway left, Gateway right)
        {
            // The call binds to the private Equals(Gateway), so comparing with the operators does
            // not box either value.
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
#nullable enable
    }
}
