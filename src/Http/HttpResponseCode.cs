/*
 * Wraps a numeric HTTP status, decides whether it counts as success and maps failures to exception
 * types. Callers such as HttpConnection check IsSuccess, and when it is false they call
 * ToException with the reason text, headers and body. Codes without a dedicated exception fall
 * back to HttpResponseException, which also keeps this code object and the message.
 */
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponseCode
    {
        public HttpResponseCode(int number)
        {
            Code = number;
        }

        public int Code { get; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this means 101 or any code from 200 to 299:
        /// 101 and 204 succeed, while 199 and 300 do not.
        /// </summary>
        public bool IsSuccess => Code == 101 || Code >= 200 && Code < 300;

        public override string ToString()
        {
            return $"[{nameof(HttpResponseCode)}: Code={Code}, IsSuccess={IsSuccess}]";
        }

        public HttpException ToException(HttpResponseMessage httpResponseMessage, HttpHeaderDictionary headers, string body)
        {
            switch (Code)
            {
                case 303:
                    // A 303 passes the Location header value into its exception, together with the
                    // message and body.
                    var location = headers.Get("Location");
                    return new HttpSeeOtherException(httpResponseMessage.Message, body, location);
                case 401:
                    return new HttpUnauthorizedException(httpResponseMessage.Message, body);
                case 402:
                    return new HttpLicenseException(httpResponseMessage.Message, body);
                case 403:
                    return new HttpForbiddenException(httpResponseMessage.Message, body);
                case 404:
                    return new HttpNotFoundException(httpResponseMessage.Message, body);
                case 405:
                    return new HttpNotAllowedException(httpResponseMessage.Message, body);
                case 406:
                    return new HttpNotAcceptableException(httpResponseMessage.Message, body);
                case 409:
                    return new HttpConflictException(httpResponseMessage.Message, body);
                case 412:
                    return new HttpPreconditionFailedException(httpResponseMessage.Message, body);
                case 422:
                    return new HttpUnprocessableEntityException(httpResponseMessage.Message, body);
                case 500:
                    return new HttpInternalServerError(httpResponseMessage.Message, body);
                case 502:
                    return new HttpBadGatewayException(httpResponseMessage.Message, body);
                case 503:
                    return new HttpServiceUnavailableError(httpResponseMessage.Message, body);
                // Any other code, such as 400 or 304, gets the generic exception, which carries
                // this code object and the message.
                default:
                    return new HttpResponseException(httpResponseMessage.Message, body, this, httpResponseMessage);
            }
        }

        /// <summary>
        /// A static check on a raw status number that is true only for 401 and 422.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 401 || statusCode == 422;
        }
    }
}
