using System.Web;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

/// <summary>
/// Loopback endpoint of the OIDC authorization code flow: takes the browser redirect to /oidc,
/// checks the state against ExpectedState and hands the code on through OnAuthCodeReceivedAsync.
/// </summary>
public class OidcService(bool autoSaml, string expectedState) : ExternalProviderService(autoSaml)
{
    private const string OidcPath = "/oidc";

    /// <summary>
    /// Replaced when the authorize URL is built again, so only the latest browser flow is accepted.
    /// </summary>
    public string ExpectedState { get; set; } = expectedState;

    public event Func<string, Task>? OnAuthCodeReceivedAsync;

    public override bool PathIsAllowed(HttpUri path) => path.Uri.Split('?')[0] == OidcPath;

    public override Task<object?> Execute(string methodName, HttpRequest request)
    {
        var uri = request.Path.Uri;
        var queryStart = uri.IndexOf('?');
        var query = HttpUtility.ParseQueryString(queryStart < 0 ? "" : uri[(queryStart + 1)..]);
        var code = query["code"];

        if (!methodName.StartsWith("get_") || string.IsNullOrEmpty(code) || query["state"] != ExpectedState)
        {
            Log.Warn($"OIDC redirect rejected: no code or unexpected state. Error: '{query["error"]}'.");
            return BadRequest();
        }

        return HandOn(OnAuthCodeReceivedAsync, code, "OIDC auth code");
    }
}
