using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    /// <summary>
    /// Turns an HTTP request into a call of the REST service: the path picks the contract type,
    /// the body becomes the contract, and "POST /a/b" calls method "post_a_b". The service may
    /// return an HttpResponse, which is sent as is, or an object, which is sent as JSON.
    /// </summary>
    public abstract class ServerExecutor : IHttpExecutor
    {
        protected IRestServerService Service { get; set; }

        /// <summary>
        /// Content-Type of the responses built from a returned object.
        /// </summary>
        protected abstract string ContentType { get; }

        protected virtual bool AllowNullContract => false;

        protected abstract object CreateContract(HttpRequest request, Type contractType);

        /// <summary>
        /// True when the request's Content-Type is not one this executor reads.
        /// </summary>
        protected abstract bool IsInvalidContentType(string contentType);

        public HttpResponse Execute(HttpRequest request)
        {
            var contractType = Service.PathToType(request.Path);
            if (contractType == null)
            {
                return TextResponse(404, "Not Found");
            }

            var contentType = request.Headers.GetString("Content-Type");
            if (contentType == null || IsInvalidContentType(contentType))
            {
                return TextResponse(415, "Unsupported Media Type");
            }

            var contract = CreateContract(request, contractType);
            if (contract == null && !AllowNullContract)
            {
                return TextResponse(400, "Bad Request");
            }

            var methodName = request.Method.ToString().ToLower() + "_" + request.Path.Uri.Trim('/').Replace('/', '_');
            var result = Service.Execute(methodName, contract, request.Headers);
            if (result is HttpResponse response)
            {
                return response;
            }

            if (result == null)
            {
                return new HttpResponse(new HttpHeaderDictionary(), new HttpResponseCode(204), "No Content", "");
            }

            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", ContentType);
            return new HttpResponse(headers, new HttpResponseCode(200), "OK", Serializer.ToJson(result));
        }

        private static HttpResponse TextResponse(int code, string text)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/plain");
            return new HttpResponse(headers, new HttpResponseCode(code), text, text);
        }
    }
}
