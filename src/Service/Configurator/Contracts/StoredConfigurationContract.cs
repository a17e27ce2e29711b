/*
 * Serializable snapshot of the stored configuration, as built by ConfigureParser.GetConfig: one
 * ConfigurationInformationContract per setting, each with its identifier, configured flag, value
 * and message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StoredConfigurationContract
    {
        [DataMember(Name = "configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        public override string ToString()
        {
            return $"Configs: {Configs.ToArrayString()}";
        }
    }

    [DataContract]
    public class ConfigurationInformationContract
    {
        /// <summary>
        /// Serialized as "type" and marked required, so each entry must carry one of
        /// ConfigureParser's identifier constants.
        /// </summary>
        [DataMember(Name = "type", IsRequired = true)]
        public string Identifier { get; set; }

        [DataMember(Name = "configured")]
        public bool Configured { get; set; }

        /// <summary>
        /// Value and Response default to "", so entries that never set them serialize an empty
        /// string rather than null.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; } = "";

        [DataMember(Name = "response")]
        public string Response { get; set; } = "";

        public override string ToString()
        {
            return $"{nameof(Identifier)}: {Identifier}, {nameof(Value)}: {Value}, {nameof(Configured)}: {Configured}, {nameof(Response)}: {Response}";
        }
    }
}
