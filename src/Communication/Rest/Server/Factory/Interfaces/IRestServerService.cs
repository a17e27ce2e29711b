using System;
using Shared.Http.Header;

namespace Shared.Communication.Rest.Server.Factory.Interfaces
{
    /// <summary>
    /// Interface representing the service connected to the rest communication. This is the service methods
    /// called when the client is calling a rest method.
    /// </summary>
    public interface IRestServerService
    {
        /// <summary>
        /// Maps a request path to the contract type its body is deserialized into before Execute
        /// runs.
        /// </summary>
        Type PathToType(HttpUri path);

        object Execute(string methodName, object contract, HttpHeaderDictionary headers);
    }
}
