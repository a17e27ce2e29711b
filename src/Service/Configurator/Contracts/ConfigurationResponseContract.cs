/*
 * Serializable results of a configuration call: an overall success flag plus the per-setting
 * ParseResultContract entries that ConfigureParser's Parse steps produce.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationResponseContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null list is left out of the serialized output entirely.
        /// </summary>
        [DataMember(Name = "results", EmitDefaultValue = false)]
        public List<ParseResultContract> Results { get; set; }

        public override string ToString()
        {
            return $"{nameof(Success)}: {Success}, {nameof(Results)}: {Results.ToArrayString()}";
        }
    }

    /// <summary>
    /// Outcome of one setting: whether it was stored, and the message describing why or what was
    /// set.
    /// </summary>
    [DataContract]
    public class ParseResultContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; }

        public override string ToString()
        {
            return $"{nameof(Success)}: {Success}, {nameof(Response)}: {Response}";
        }
    }
}
