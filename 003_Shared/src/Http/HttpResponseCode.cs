/*
 * Wraps a numeric status code and classifies it as success or failure. It maps failures to typed
 * HttpException subclasses, which HttpConnection then throws.
 */
using Shared.Http.Exceptions;

namespace Shared.Http;

public class HttpResponseCode
{
    public HttpResponseCode(int number)
    {
        Code = number;
    }

    public int Code { get; }
    /// <summary>
    /// Success means 101 or 200 through 299. For example, 204 passes, while 100 and 302 fail.
    /// </summary>
    public bool IsSuccess => Code is 101 or >= 200 and < 300;

    public override string ToString()
    {
        return $"[HttpResponseCode: Code={Code}, IsSuccess={IsSuccess}]";
    }

    /// <summary>
    /// Unlisted codes such as 400 or 504 fall through to HttpResponseException, which also keeps
    /// this code object and the message object.
    /// </summary>
    public HttpException ToException(HttpResponseMessage httpResponseMessage, Header.HttpHeaderDictionary headers, string body)
    {
        switch (Code)
        {
            case 303:
                // Get uses the dictionary indexer, so a 303 without a Location header throws
                // KeyNotFoundException here instead of returning the redirect exception.
                var newLocation = headers.Get("Location");
                return new HttpSeeOtherException(httpResponseMessage.Message, body, newLocation);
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
                return new HttpInternalServerException(httpResponseMessage.Message, body);
            case 502:
                return new HttpBadGatewayException(httpResponseMessage.Message, body);
            case 503:
                return new HttpServiceUnavailableException(httpResponseMessage.Message, body);
            default:
                return new HttpResponseException(httpResponseMessage.Message, body, this, httpResponseMessage);
        }
    }

    /// <summary>
    /// Works on a raw status number without an instance, and returns true only for 401 and 422.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode)
    {
        return statusCode is 401 or 422;
    }
}
