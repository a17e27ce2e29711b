/*
 * Holds an untyped result value and a string id, read from and written to the keys "result" and
 * "id".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Legacy.Contracts.Incoming {

    [DataContract]
    public class ActionResultLiveContract {

        [DataMember(Name = "result")]
        public object Result { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

    }

}
