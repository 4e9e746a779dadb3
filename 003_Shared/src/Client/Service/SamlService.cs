using System.Web;
using Shared.Debug;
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

    public override Task<object?> Execute(string methodName, HttpRequest request)
    {
        var samlResponse = HttpUtility.ParseQueryString(request.Body ?? "")["SAMLResponse"];
        if (!methodName.StartsWith("post_") || string.IsNullOrEmpty(samlResponse))
        {
            Log.Warn("SAML post-back rejected: no SAMLResponse field.");
            return BadRequest();
        }

        return HandOn(OnSamlTokenReceivedAsync, new SamlPostBack { SAMLResponse = samlResponse }, "SAML response");
    }
}
