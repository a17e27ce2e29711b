/*
 * Request body holding one string, the requested locale, under locale.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetLocaleContract
    {
        [DataMember(Name = "locale")]
        public string Locale;
    }
}
