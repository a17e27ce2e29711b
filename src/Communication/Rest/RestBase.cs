/*
 * Sends JSON requests over one HttpConnection and turns JSON responses into typed results. Post,
 * Get and Delete all forward to Request. Request serializes the payload to UTF-8 JSON and adds
 * fixed Accept, Accept-Charset and User-Agent headers ahead of the caller's. It then times the
 * call, logs it at debug level and deserializes the body into the requested contract type. The
 * instance owns the connection and disposes it with itself.
 */
using System;
using System.Text;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;

namespace Shared.Communication.Rest
{
    public class RestBase : IDisposable
    {
        private readonly HttpConnection _http;
        private readonly HttpMimeType _contentType = new HttpMimeType("application/json; charset=utf-8");
        /// <summary>
        /// Read once at construction; if there is no current application version it stays null and
        /// the User-Agent value ends right after the slash.
        /// </summary>
        private readonly string clientVersion;

        public RestBase(HttpConnection connection)
        {
            _http = connection;
            clientVersion = ApplicationVersion.Current()?.Version;
        }

        public void Dispose()
        {
            // Disposing closes the injected connection, so the caller must not reuse it
            // afterwards.
            _http.Dispose();
        }

        public JsonRestResult<TContractType> Post<TContractType>(string location, object postData,
            HttpHeaderDictionary headers, TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Post, location, postData, headers);
        }

        public JsonRestResult<TContractType> Get<TContractType>(string location, HttpHeaderDictionary headers,
            TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Get, location, null, headers);
        }

        public JsonRestResult<TContractType> Delete<TContractType>(string location, object postData,
            HttpHeaderDictionary headers, TimeSpan timeout)
        {
            return Request<TContractType>(HttpMethod.Delete, location, postData, headers);
        }

        public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location,
            object postData,
            HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            // A null postData leaves the JSON empty, so zero body bytes are sent, which is always
            // the case for Get.
            var json = string.Empty;
            var uri = new HttpUri(location);

            if (postData != null)
            {
                json = Serializer.ToJson(postData);
            }

            var jsonBytes = Encoding.UTF8.GetBytes(json);

            var headers = new HttpHeaderDictionary();
            headers.Add("Accept", "application/json");
            headers.Add("Accept-Charset", "utf-8");
            headers.Add("User-Agent", "EvsaTixClient/" + clientVersion);

            // Caller headers are added after the three defaults; a null dictionary throws here.
            foreach (var param in dictionary.Headers)
            {
                headers.Add(param.Key, param.Value);
            }

            var timing = new Timing();
            var httpResponse = _http.Request(method, uri, _contentType, jsonBytes, headers, extraTimeout);
            timing.Stop();
            Log.Debug($"{_http.Hostname} {uri} time:{timing.DiffString()}");

            // if there's no body, don't serialize and just return
            var contract = httpResponse.Body.Length == 0
                ? default(TContractType)
                : Serializer.ToObject<TContractType>(httpResponse.Body);

            // ResponseCode is set to Success for every response that reaches this point; problems
            // surface only as exceptions from the connection or the serializer.
            return new JsonRestResult<TContractType>
            {
                JsonObject = contract,
                ResponseCode = RestResponseCode.Success
            };
        }

        /// <summary>
        /// Pairs the deserialized contract with a response code.
        /// </summary>
        public class JsonRestResult<TContractType>
        {
            public RestResponseCode ResponseCode { get; set; }
            public TContractType JsonObject { get; set; }
        }
    }
}
