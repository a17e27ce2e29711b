using System;
using System.Net;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    /// <summary>
    /// Server side for HTML form posts: each k=v pair of an application/x-www-form-urlencoded body
    /// sets the public string property k of the contract. Values stay URL-encoded; the service
    /// decodes what it needs.
    /// </summary>
    public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
    {
        protected override string ContentType => "application/json; charset=utf-8";

        public WwwFormRestServerExecutor(IRestServerService service)
        {
            Service = service;
        }

        protected override object CreateContract(HttpRequest request, Type contractType)
        {
            var contract = Activator.CreateInstance(contractType);
            foreach (var pair in (request.Body ?? string.Empty).Split('&'))
            {
                var index = pair.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }

                var property = contractType.GetProperty(WebUtility.UrlDecode(pair.Substring(0, index)));
                if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                {
                    property.SetValue(contract, pair.Substring(index + 1));
                }
            }

            return contract;
        }

        protected override bool IsInvalidContentType(string contentType)
        {
            return contentType.Split(';')[0].Trim() != "application/x-www-form-urlencoded";
        }
    }
}
