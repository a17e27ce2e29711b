/*
 * Adds the target url and an arbitrary data payload to the typed SimpleSync message.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class BaseContract : Contract
    {
        [DataMember(Name = "url")] public string Url;

        [DataMember(Name = "data")]
        public object Data;
    }
}
