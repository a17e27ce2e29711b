/*
 * SimpleSync message that sets its type to "event" on construction.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class EventContract : BaseContract
    {
        public EventContract()
        {
            Type = "event";
        }
    }
}
