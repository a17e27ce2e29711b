/*
 * Sends REST calls to a controller through a RestBase connection and fails over across the IP
 * addresses resolved by a JsonRestConnectionFactory. Connect or the first Fetch resolves the
 * addresses and opens a connection with the certificate and SPA settings, and later Fetch calls
 * reuse it. Fetch parses a method:path location and copies the properties of header objects and of
 * AcceptHeader into request headers. It retries on I/O failures and 5xx responses. Dispose drops
 * the connection, so the next Fetch starts fresh.
 */
using System;
using System.IO;
using System.Reflection;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class RestFetcher : IRestFetcher, IDisposable
    {
        public HttpAcceptHeader AcceptHeader { get; set; }
        private readonly string _p12;
        private readonly SpaConfig _spa;
        private readonly JsonRestConnectionFactory _rest;
        /// <summary>
        /// Null until a connection succeeds, and null again after a failure or Dispose; Fetch
        /// reopens it whenever it is null.
        /// </summary>
        private RestBase _restConnection;

        public RestFetcher(JsonRestConnectionFactory rest, string p12, SpaConfig spa,
            HttpAcceptHeader acceptHeader = null)
        {
            _rest = rest;
            _p12 = p12;
            _spa = spa;
            AcceptHeader = acceptHeader;
        }

        /// <summary>
        /// Tries each resolved address in turn until CreateRest succeeds; an IOException moves on
        /// to the next address and is rethrown from the last one. With no addresses the loop never
        /// runs, and OpenSslConnectException is thrown.
        /// </summary>
        public void Connect()
        {
            _rest.ResolveIps();
            while (_rest.HasMoreIps())
            {
                try
                {
                    _restConnection = _rest.CreateRest(_p12, _spa);
                    break;
                }
                catch (Exception e) when (e is IOException)
                {
                    _rest.NextIp();
                    if (!_rest.HasMoreIps())
                    {
                        throw;
                    }
                }
            }

            if (_restConnection == null)
            {
                throw new OpenSslConnectException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        public void Dispose()
        {
            if (_restConnection != null)
            {
                _restConnection.Dispose();
                _restConnection = null;
            }
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, int extraTimeout = 0)
            where TReturnType : new()
        {
            return Fetch<TReturnType, TParameterType>(location, inData, new object[0], extraTimeout);
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers,
            int extraTimeout = 0) where TReturnType : new()
        {
            // A location without a colon throws FormatException here, before the retry loop, so it
            // is not turned into an IOException.
            GetMethodAndPath(location, out var method, out var path);
            var extraInfo = new HttpHeaderDictionary();
            if (headers != null && headers.Length > 0)
            {
                // Each header object contributes every property as a header, with the property
                // name as key and the value's ToString as value.
                foreach (var header in headers)
                {
                    FillAuthenticationToHeaders(extraInfo, header);
                }
            }

            if (AcceptHeader != null)
            {
                FillAuthenticationToHeaders(extraInfo, AcceptHeader);
            }

            // reconnected is true when an already open connection is reused; its first failure
            // then re-resolves the addresses and retries from the start instead of advancing past
            // the current address.
            var reconnected = true;
            if (_restConnection == null)
            {
                _rest.ResolveIps();
                reconnected = false;
            }

            RestBase.JsonRestResult<TReturnType> result = null;
            while (_rest.HasMoreIps())
            {
                try
                {
                    if (_restConnection == null)
                    {
                        _restConnection = _rest.CreateRest(_p12, _spa);
                    }

                    result = _restConnection.Request<TReturnType>(method, path, inData, extraInfo, extraTimeout);
                }
                catch (FormatException e)
                {
                    // A FormatException during the request, such as an unparsable response,
                    // becomes an IOException; being thrown from a catch block, it bypasses the
                    // retry clause below.
                    Log.Debug(string.Format("Incorrect format received on request. Exception: {0}", e.Message));
                    throw new IOException("Not a valid controller.", e);
                }
                catch (Exception e) when (e is IOException || (e is HttpException httpException &&
                                                               httpException.StatusCode >= 500))
                {
                    // The failed connection is discarded, so the next pass creates a new one.
                    _restConnection?.Dispose();
                    _restConnection = null;

                    if (reconnected)
                    {
                        Log.Info("Existing REST connection lost. Reconnecting.");
                        _rest.ResolveIps();
                        reconnected = false;
                    }
                    else
                    {
                        // Trace with addresses A and B on a fresh fetcher: A fails and NextIp
                        // moves to B; B fails, no addresses remain, and the original exception is
                        // rethrown.
                        Log.Info("REST connection could not be established. '" + e.Message +
                                 "'. Will try the next IP address.");
                        _rest.NextIp();
                        if (!_rest.HasMoreIps())
                        {
                            throw;
                        }
                    }

                    continue;
                }

                // Reached only after a request returned without an exception.
                break;
            }
            
            // result stays null only when the loop never ran, meaning no addresses were available.
            if (result == null) 
                throw new IOException(DisplayMessages.CouldNotEstablishConnection);
            return result.JsonObject;
        }

        /// <summary>
        /// Example: "get:/status" gives method GET and path "/status"; only the first colon splits,
        /// so the path may itself contain colons.
        /// </summary>
        private static void GetMethodAndPath(string location, out HttpMethod method, out string path)
        {
            // format: method:path
            var find = location.IndexOf(':');
            if (find == -1)
            {
                throw new FormatException($"Must have a REST method in the location (method:path). '{location}'");
            }

            var rawMethod = location.Substring(0, find).ToUpper();
            method = HttpRequestReader.MethodFromString(rawMethod);
            path = location.Substring(find + 1);
        }

        private static void FillAuthenticationToHeaders(HttpHeaderDictionary headers, object header)
        {
            foreach (var prop in header.GetType().GetRuntimeProperties())
            {
                headers.Add(prop.Name, prop.GetValue(header).ToString());
            }
        }
    }
}
