/*
 * Turns one HTTP request into an HTTP response asynchronously.
 */
using System.Threading.Tasks;

namespace Shared.Http.Server.Interfaces;

public interface IHttpExecutor
{
    Task<HttpResponse> Execute(HttpRequest request);
}
