/*
 * Base for local HTTP endpoints that receive a SAML sign-in callback: subclasses decide which
 * paths they accept and how requests are handled, then answer through the shared helpers. HandOn
 * replies with a 200 HTML page built from an embedded resource and passes the received value to
 * the registered handlers on a background task, so the reply is not held up. BadRequest replies
 * with a plain-text 400.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Client.Resources;
using System.Linq;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

/// <summary>
/// AutoSaml can be changed after construction and is read each time a page is built.
/// </summary>
public abstract class ExternalProviderService(bool autoSaml) : IRestServerService
{
    public bool AutoSaml { get; set; } = autoSaml;
    protected const string SamlHtmlResponseSuccessStringTag = "[SUCCESS]";
    protected const string SamlHtmlResponseCloseWindowStringTag = "[CLOSEWINDOW]";
    protected const string SamlHtmlResponseCloseStringTag = "[CLOSE]";
    protected const string SamlHtmlResponseTitleTag = "[TITLE]";
    /// <summary>
    /// Replaced with a window.close() call when AutoSaml is true and with nothing otherwise, so the
    /// page can close its own browser window.
    /// </summary>
    protected const string AutoSamlTag = "[AUTOSAML]";
    protected const string CloseWindowScript = "window.close();";

    protected static HttpHeaderDictionary GetContentTypeHeaders(string contentType = "text/html; charset=UTF-8")
    {
        var headers = new HttpHeaderDictionary();
        headers.Add("Content-Type", contentType);
        return headers;
    }

    /// <summary>
    /// On every call, reads the first manifest resource of the executing assembly whose name
    /// contains "saml" (case-sensitive) and throws ApplicationException if there is none. Each
    /// placeholder tag is then swapped for its localized display message.
    /// </summary>
    protected string TranslatedHtmlResponse()
    {
        // Retrieve an embedded HTML resource file and
        // replace with proper strings
        var assembly = Assembly.GetExecutingAssembly();
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.Contains("saml"));

        if (resource == null)
            throw new ApplicationException("Could not find saml resource");

        using (var stream = assembly.GetManifestResourceStream(resource))
        {
            if (stream == null)
                throw new ApplicationException("Could not find saml resource");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd()
                .Replace(AutoSamlTag, AutoSaml ? CloseWindowScript : "")
                .Replace(SamlHtmlResponseTitleTag, DisplayMessages.SamlHttpResponseTitle)
                .Replace(SamlHtmlResponseSuccessStringTag, DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated)
                .Replace(SamlHtmlResponseCloseWindowStringTag, DisplayMessages.SamlHttpResponseCloseWindow)
                .Replace(SamlHtmlResponseCloseStringTag, DisplayMessages.SamlHttpResponseClose);
        }
    }

    /// <summary>
    /// Builds the answer page, then hands the value on without waiting, since the receiver ends
    /// the flow by disposing the server that carries this request.
    /// </summary>
    protected Task<object?> HandOn<T>(Func<T, Task>? handlers, T value, string what)
    {
        // The page is built before the handlers start, so a missing resource throws here and the
        // handlers are never invoked.
        var response = new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
        // Fire-and-forget: handler failures are logged with the supplied description and never
        // reach the HTTP caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await AsyncEvent.InvokeAsync(handlers, value).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Handling the {what} failed: {e.Message}");
            }
        });

        return Task.FromResult<object?>(response);
    }

    protected static Task<object?> BadRequest() =>
        Task.FromResult<object?>(new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "Bad Request"));

    public abstract bool PathIsAllowed(HttpUri path);
    public abstract Task<object?> Execute(string methodName, HttpRequest request);

}
