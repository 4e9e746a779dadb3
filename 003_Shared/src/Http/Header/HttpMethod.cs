/*
 * Lists four HTTP request methods; Get is the zero default.
 */
namespace Shared.Http.Header;

public enum HttpMethod
{
    Get,
    Post,
    Put,
    Delete
}
