/*
 * Serializable status report: a status string plus an optional list of error messages.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StatusContract
    {
        /// <summary>
        /// The list is omitted from the serialized output when it is null.
        /// </summary>
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public List<string> Errors{ get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        public override string ToString()
        {
            return $"Errors: {Errors.ToArrayString()}, Status: {Status}";
        }
    }
}
