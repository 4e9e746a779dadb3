/*
 * Runs the request pipeline shared by REST server executors. It checks the content type, turns the
 * method and path into a command name, has the service run it, and wraps the result in an HTTP
 * response. Subclasses supply the expected content type and the check. An HttpResponse from the
 * service is returned unchanged, and other results are serialised to JSON.
 */
using System.Threading.Tasks;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server
{
    public abstract class ServerExecutor
    {
        protected IRestServerService Service;

        protected abstract string ContentType { get; }

        protected abstract bool IsInvalidContentType(string contentType);

        public async Task<HttpResponse> Execute(HttpRequest request)
        {
            // A request without a Content-Type header is checked against the subclass default, so
            // it passes.
            var reqContent = ContentType;
            if (request?.Headers == null)
            {
                // A null request or header set gets a null response.
                return null;
            }

            if (request.Headers.Exists("Content-Type"))
            {
                reqContent = request.Headers.GetString("Content-Type");
            }

            if (IsInvalidContentType(reqContent))
            {
                var errorMessage = "Illegal content-type: " + reqContent;
                Log.Warn(errorMessage);
                // A rejected content type is answered with 500 and an empty body.
                return CreateJSONResponse(new HttpResponseCode(500), "Internal Server Error", string.Empty);
            }

            // Example: GET on "/status" becomes "get_status". The slice drops the path's first
            // character.
            var command = MethodConverter.MethodToString(request.Method)?.ToLower() + "_" + request.Path.Uri[1..];

            // Paths the service refuses get a plain-text 404 before any command runs.
            if (Service != null && !Service.PathIsAllowed(request.Path))
            {
                return new HttpResponse(CreateHeaders("application/text"), new HttpResponseCode(404), "Not Found", "Not Found", "HTTP/1.1");
            }

            Log.Debug("Executing " + command);
            object result = null;
            if (Service != null)
            {
                result = await Service.Execute(command, request);
            }

            if (result is HttpResponse response)
            {
                return response;
            }

            string answerData = null;
            if (result != null)
            {
                answerData = Serializer.ToJson(result);
            }

            // An empty string result is answered with 204, whatever its serialised form.
            if (result is string stringResult && string.IsNullOrEmpty(stringResult))
            {
                answerData = null;
            }

            var status = new HttpResponseCode(200);
            // A null result also lands here, giving 204 while the reason text stays "OK".
            if (string.IsNullOrEmpty(answerData))
            {
                status = new HttpResponseCode(204);
            }

            return CreateJSONResponse(status, "OK", answerData);
        }

        private static HttpResponse CreateJSONResponse(HttpResponseCode code, string codeText, string jsonBody)
        {
            return new HttpResponse(CreateHeaders("application/json"), code, codeText, jsonBody, "HTTP/1.1");
        }

        private static HttpHeaderDictionary CreateHeaders(string mimeType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", mimeType);
            return headers;
        }
    }
}
