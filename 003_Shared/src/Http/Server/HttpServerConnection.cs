/*
 * Serves requests on one accepted connection. It reads data, feeds it to an HttpRequestReader,
 * runs each complete request through the IHttpExecutor and writes the response back. The loop runs
 * until Dispose clears the flag or a read, parse or write throws. The communication is then
 * disposed.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server;

public class HttpServerConnection : IDisposable
{
    private ICommunication _communication;
    private IHttpExecutor _executor;
    private readonly HttpRequestReader _reader;
    private bool _running;

    public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
    {
        _communication = communication;
        _executor = executor;
        _reader = new HttpRequestReader();
        _running = true;
    }

    public void Dispose()
    {
       // Only stops the loop, which checks the flag after each read; Process disposes the
       // communication when it exits.
       _running = false;
    }

    public async Task Process()
    {
        try
        { 
            while (_running)
            {
                var data = _communication.Read(15);
                var request = _reader.FeedData(data);

                if (request != null && _running)
                {
                    HttpResponse? response;
                    
                    try
                    {
                        // A failing executor does not end the connection: the error becomes a 500
                        // reply with a plain-text body.
                        response = await _executor.Execute(request);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error occurred on SAML authentication: " + e);
                        var headers = new HttpHeaderDictionary();
                        headers.Add("Content-Type", "text");
                        response = new HttpResponse(headers, new HttpResponseCode(500), "Error",
                            "An error occurred. Please try again.", "");
                    }

                    HttpResponseWriter.WriteResponse(_communication, response);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure in reading, parsing or writing ends the loop, and the communication is
            // still disposed below.
            Log.Debug("HTTP Server connection has died. " + e.Message);
        }

        _communication.Dispose();
    }
}
