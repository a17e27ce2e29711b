/*
 * This is an immutable reading of the operating system, serialized under lowercase JSON names and
 * compared by value. Equals and GetHashCode cover the same six fields, so two readings differing
 * only in hostname are unequal and will usually hash differently. ToString leaves out description
 * and hostname, so two unequal readings can print alike.
 */
using Newtonsoft.Json;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Operating system of the device, sent as the "os" device claim. Two readings are equal when
    /// every field is equal.
    /// </summary>
    public class Os
    {
        public Os(string name, string description, string version, string type, string architecture, string hostname)
        {
            Name = name;
            Description = description;
            Version = version;
            Type = type;
            Architecture = architecture;
            Hostname = hostname;
        }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("description")]
        public string Description { get; }

        [JsonProperty("version")]
        public string Version { get; }

        [JsonProperty("type")]
        public string Type { get; }

        [JsonProperty("architecture")]
        public string Architecture { get; }

        [JsonProperty("hostname")]
        public string Hostname { get; }

        public override bool Equals(object obj)
        {
            // String == compares ordinally and counts two nulls as equal, so unset fields on both
            // sides still match.
            return obj is Os other && Name == other.Name && Description == other.Description &&
                   Version == other.Version && Type == other.Type && Architecture == other.Architecture &&
                   Hostname == other.Hostname;
        }

        public override int GetHashCode()
        {
            // The tuple hash combines exactly the fields Equals checks, so equal readings always
            // hash alike, and null fields are allowed.
            return (Name, Description, Version, Type, Architecture, Hostname).GetHashCode();
        }

        public override string ToString()
        {
            return $"{Name} ({Version}, {Type}, {Architecture})";
        }
    }
}
