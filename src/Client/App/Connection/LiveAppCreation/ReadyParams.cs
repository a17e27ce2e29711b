/*
 * Parameters of the ready call, mapped from the JSON field "autoLogin".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveAppCreation
{
    [DataContract]
    public class ReadyParams
    {
        [DataMember(Name = "autoLogin")]
        public bool AutoLogin = false;
    }
}
