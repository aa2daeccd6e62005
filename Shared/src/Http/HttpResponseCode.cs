/*
 * Holds a numeric HTTP status, decides whether it counts as success, and maps failure codes to
 * typed HttpException subclasses, which HttpConnection throws for any response that is not a
 * success.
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
        /// Success means 101 or any code from 200 through 299; for example, 204 succeeds, while
        /// 199, 300 and 304 do not.
        /// </summary>
        public bool IsSuccess => Code == 101 || Code >= 200 && Code < 300;

        public override string ToString()
        {
            return $"[HttpResponseCode: Code={Code}, IsSuccess={IsSuccess}]";
        }

        /// <summary>
        /// Each listed code gets its own exception carrying the message text and body. Any other
        /// code, such as 400 or 504, falls to HttpResponseException, which also receives this code
        /// object and the whole message.
        /// </summary>
        public HttpException ToException(HttpResponseMessage httpResponseMessage, HttpHeaderDictionary headers,
            string body)
        {
            switch (Code)
            {
                case 303:
                    // Only the 303 case reads a header: the Location value is handed to the
                    // exception along with the message and body.
                    string uri = headers.Get("Location");
                    return new HttpSeeOtherException(httpResponseMessage.Message, body, uri);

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

                default:
                    return new HttpResponseException(httpResponseMessage.Message, body, this, httpResponseMessage);
            }
        }

        /// <summary>
        /// Returns true for 401 and 422 and false for every other number. It takes a raw int, so no
        /// HttpResponseCode instance is needed.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == (int) System.Net.HttpStatusCode.Unauthorized               // 401
                   || statusCode == 422;
        }
    }
}
