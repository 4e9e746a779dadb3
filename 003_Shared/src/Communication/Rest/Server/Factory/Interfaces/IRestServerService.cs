/*
 * Declares a REST service that checks whether a request path is allowed and runs a named method,
 * returning an untyped result.
 */
using System.Threading.Tasks;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory.Interfaces;

public interface IRestServerService
{
    bool PathIsAllowed(HttpUri path);
    Task<object> Execute(string methodName, HttpRequest request);
}
