/*
 * Creates an HttpServer on a TCP port, passing the name and the address-reuse flag to
 * TcpSocketListener.
 */
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server.Factory;

public static class HttpServerFactory
{
    public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer", bool reuseAddress = true)
    {
        return new HttpServer(new TcpSocketListener(port, name, false, reuseAddress), executor);
    }
}
