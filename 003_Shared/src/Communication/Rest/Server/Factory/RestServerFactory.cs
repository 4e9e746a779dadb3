/*
 * Builds HTTP servers on a port that pass requests to a REST service through an executor for JSON
 * or URL-encoded form bodies. The JSON server always gets true for the last CreateServer argument.
 * The form server takes it from the caller's reuseAddress.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        public static HttpServer CreateJsonRestServer(int port, IRestServerService service)
        {
            var executor = new JsonRestServerExecutor(service);
            return HttpServerFactory.CreateServer(port, executor, "JsonRestServer", true);
        }

        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service, bool reuseAddress)
        {
            var executor = new WwwFormRestServerExecutor(service);
            return HttpServerFactory.CreateServer(port, executor, "WwwFormRestServer", reuseAddress);
        }
    }
}
