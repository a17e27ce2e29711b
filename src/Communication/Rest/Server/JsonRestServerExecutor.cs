using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    /// <summary>
    /// Server side of the local REST API: bodies are deserialized to the contract type and may be
    /// null.
    /// </summary>
    public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/json; charset=utf-8";
        
        protected override bool AllowNullContract { get { return true; } }

        public JsonRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }
        
        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            return Serializer.ToObjectFromType(request.Body, contractType);
        }

        /// <summary>
        /// Returns true when the content type is invalid. A missing charset counts as utf-8, and the
        /// charset may be in any case. Case and spaces around the media type must match exactly, so
        /// "Application/JSON" is rejected.
        /// </summary>
        protected override bool IsInvalidContentType(string contentType)
        {
            var split = contentType.Split(';');
            var charset = "charset=utf-8";
            if (split.Length > 1)
            {
                charset = split[1].Trim();
            }

            return split[0] != "application/json" || !string.Equals(charset, "charset=utf-8", StringComparison.OrdinalIgnoreCase);
        }
    }
}
