/*
 * Receives SAML responses posted back to the local HTTP server and passes them to subscribers of
 * OnSamlTokenReceived. PathToType maps the /saml path, with or without a trailing slash, to
 * SamlTokenContract so the server can bind the body. Execute checks the method name and the
 * payload, then forwards a valid token to post_saml. post_saml URL-decodes the response, raises
 * the event and replies with an HTML page. That page comes from an embedded resource whose
 * placeholder tags are replaced with localized text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;

namespace Shared.Client.Service
{
    public class SamlTokenContract
    {
        public string SAMLResponse { get; set; }
    }

    public class SamlService : IRestServerService
    {
        public event SamlTokenReceived OnSamlTokenReceived;
        private const string SamlHtmlResponseSuccessStringTag = "[SUCCESS]";
        private const string SamlHtmlResponseCloseWindowStringTag = "[CLOSEWINDOW]";
        private const string SamlHtmlResponseCloseStringTag = "[CLOSE]";
        private const string SamlHtmlResponseTitleTag = "[TITLE]";

        /// <summary>
        /// Any other path returns null, so no contract type is offered for it.
        /// </summary>
        public Type PathToType(HttpUri path)
        {
            var markerPath = path.Uri;
            if (markerPath == "/saml/" || markerPath == "/saml")
            {
                return typeof (SamlTokenContract);
            }
            return null;
        }

        public object Execute(string methodName, object contract, HttpHeaderDictionary headers)
        {
            // Only post_saml is served; each rejection below comes back as a text/plain
            // HttpResponse rather than as an exception.
            if (methodName != "post_saml")
            {
                //Should never be called, bug detected. Return a 404 not found;
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404), "Not Found", "Not Found");
            }

            if (!(contract is SamlTokenContract))
            {
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "Invalid SAML request");
            }

            var samlToken = (SamlTokenContract)contract;
            // A null SAMLResponse and an empty one both get a 400.
            if (string.IsNullOrEmpty(samlToken.SAMLResponse))
            {
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "SAML Response may not be empty");
            }
            return post_saml(samlToken);
        }

        private HttpResponse post_saml(SamlTokenContract contract)
        {
            // With no subscriber the token is dropped after a warning, and null is returned
            // instead of a response.
            if (OnSamlTokenReceived != null)
            {
                // The decoded value is written back into the contract, so subscribers receive the
                // decoded text.
                contract.SAMLResponse = WebUtility.UrlDecode(contract.SAMLResponse);
                OnSamlTokenReceived(contract);
                return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
            }
            else
            {
                Log.Warn($"Received a SAML token unexpectedly.");
                return null;
            }
        }

        /// <summary>
        /// Defaults to UTF-8 HTML for the success page; the error paths pass text/plain.
        /// </summary>
        private static HttpHeaderDictionary GetContentTypeHeaders(string contentType = "text/html; charset=UTF-8")
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", contentType);
            return headers;
        }

        private static string TranslatedHtmlResponse()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name contains html_saml_close; if none
            // matches, closeResource is null and GetManifestResourceStream throws.
            var closeResource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.Contains("html_saml_close"));
            using (var stream = assembly.GetManifestResourceStream(closeResource))
            {
                using (var reader = new StreamReader(stream))
                {
                    // Every occurrence of each bracketed tag is swapped for its localized string.
                    return reader.ReadToEnd()
                        .Replace(SamlHtmlResponseTitleTag, DisplayMessages.SamlHttpResponseTitle)
                        .Replace(SamlHtmlResponseSuccessStringTag, DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated)
                        .Replace(SamlHtmlResponseCloseWindowStringTag, DisplayMessages.SamlHttpResponseCloseWindow)
                        .Replace(SamlHtmlResponseCloseStringTag, DisplayMessages.SamlHttpResponseClose);
                }
            }
        }
    }
}
