/*
 * Base SimpleSync message whose serialized "type" names its kind.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class Contract
    {
        [DataMember(Name = "type")] public string Type;
    }
}
