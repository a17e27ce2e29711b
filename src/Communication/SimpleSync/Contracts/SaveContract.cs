/*
 * SimpleSync save message; Domain is left out of the serialized output while it is null.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class SaveContract : BaseContract
    {
        [DataMember(Name = "domain", EmitDefaultValue = false)]
        public string Domain;

        public SaveContract()
        {
            Type = "save";
        }
    }
}
