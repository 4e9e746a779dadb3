using System.Web;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

/// <summary>
/// Loopback endpoint of the SAML flow: takes the SAML response form posted to /saml and hands it on
/// through OnSamlTokenReceivedAsync.
/// </summary>
public class SamlService(bool autoSaml) : ExternalProviderService(autoSaml)
{
    private const string SamlPath = "/saml";

    public event Func<SamlPostBack, Task>? OnSamlTokenReceivedAsync;

    public override bool PathIsAllowed(HttpUri path) => path.Uri.Split('?')[0] == SamlPath;

    /// <summary>
    /// The response is handed on after the answer is built and without waiting, since the
    /// receiver ends the flow by disposing the server that carries this request.
    /// </summary>
    public override Task<object?> Execute(string methodName, HttpRequest request)
    {
        var samlResponse = HttpUtility.ParseQueryString(request.Body ?? "")["SAMLResponse"];
        if (!methodName.StartsWith("post_") || string.IsNullOrEmpty(samlResponse))
        {
            Log.Warn("SAML post-back rejected: no SAMLResponse field.");
            return Task.FromResult<object?>(new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "Bad Request"));
        }

        var handlers = OnSamlTokenReceivedAsync;
        var token = new SamlPostBack { SAMLResponse = samlResponse };
        _ = Task.Run(async () =>
        {
            try
            {
                await AsyncEvent.InvokeAsync(handlers, token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Handling the SAML response failed: {e.Message}");
            }
        });

        return Task.FromResult<object?>(new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(200), "OK", TranslatedHtmlResponse()));
    }
}
