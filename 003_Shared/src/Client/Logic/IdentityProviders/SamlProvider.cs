using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.XPath;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Telemetry;
using Shared.Utility;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with the SAML response held in Token; the username for the cookie key is the one the
/// controller named, else the one read from that response.
/// </summary>
public class SamlProvider : IdentityProvider
{
    [JsonIgnore] public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

    [JsonIgnore] public override string Type => "SamlProvider";

    /// <summary>
    /// Set from the controller's on-boarding answer when the SAML response carries no username.
    /// </summary>
    [JsonIgnore] public string? Username { get; set; }

    /// <summary>
    /// The SAML response lives here only in memory and is sent as SAMLResponse in the login
    /// contract.
    /// </summary>
    [JsonIgnore] public string? Token { get; set; }

    [JsonIgnore] public string? RedirectUrl { get; set; }

    public override bool RequireUiAction => true;

    public SamlProvider()
    {
    }

    /// <summary>
    /// The token passed in is kept until DiscardToken or the next CreateLoginHandler call clears
    /// it.
    /// </summary>
    public SamlProvider(string name, string? token, string? redirectUrl) : base(name)
    {
        Token = token;
        RedirectUrl = redirectUrl;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            SAMLResponse = Token,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName
        };
    }

    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData,
        SigninTelemetryScope signinTelemetry)
    {
        // Clear any previous token that could've been left over from sign-out. The redirect URL
        // is refreshed from the controller's provider details by the login handler.
        DiscardToken();

        return new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory,
            loginData, signinTelemetry, this);
    }

    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
    {
        // Auto sign-in for SAML comes from the app-wide AutoSaml setting, not from the provider
        // itself.
        return factory.CreateSamlHandler(this, appSettings.AutoSaml, isRemedy);
    }

    /// <summary>
    /// Only the in-memory token is dropped. The discardOfflineTokens flag has no effect for SAML.
    /// </summary>
    public override void DiscardToken(bool discardOfflineTokens = false)
    {
        Token = null;
    }

    /// <summary>
    /// Null without a token (no signed-in session) or when no username is known or can be read
    /// from the token. Does not validate the token.
    /// </summary>
    public override string? CreateDistinguishedOnBoardingCookieKey()
    {
        if (Token == null)
        {
            return null;
        }

        var username = !string.IsNullOrEmpty(Username) ? Username : ParseUserName();
        return !string.IsNullOrEmpty(username) ? CreateDistinguishedOnBoardingCookieKey(username) : null;
    }

    #region UserName Parsing

    /// <summary>
    /// Tries the attribute-based parse first, then regexes on the escaped token, then regexes on
    /// the base64-decoded token.
    /// </summary>
    private string? ParseUserName()
    {
        if (Token is null)
        {
            return null;
        }
        
        if (SamlHasUserNameAttribute(new SamlUserNameAttributeOptions(), out var username))
        {
            return username;
        }

        var glbRegex = new List<string>
        {
            "email=\"mail:(?<email>.*?)\"", // Username in glb1.0
            "email=\"(?<email>.*?)\"" // Generic email= in other providers
        };

        var samlRegex = new List<string>
        {
            // Username in glb2/saml. Seems random at times, seen 'name' as well as 'nameidentifier'
            "\\/claims\\/name.{2}>(?<name>.*?)<",
            "\\/claims\\/nameidentifier.{2}>(?<name>.*?)<",
        };

        // The first pass runs on the URI-escaped token, so email patterns whose quotes become %22
        // will not match there.
        if (TryParsingUserName(out username, glbRegex, Uri.EscapeDataString(Token), samlRegex))
        {
            return username;
        }

        // Decode and try again if the first pass failed.
        try
        {
            // The token is base64 text; invalid input throws and is logged, and the method then
            // returns null.
            var samlResponse = Convert.FromBase64String(Token);
            var decodedSingleUseToken = Encoding.UTF8.GetString(samlResponse);
            if (TryParsingUserName(out username, glbRegex, decodedSingleUseToken, samlRegex))
            {
                return username;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Failed decoding SamlResponse from base 64. " + ex.Message + ".");
        }

        return null;
    }

    private bool TryParsingUserName(out string? username, List<string> glbRegex, string decodedSingleUseToken,
        List<string> samlRegex)
    {
        // glb username (old)
        username = glbRegex.Select(regex => GeneralUtils.Parse(decodedSingleUseToken, regex)).FirstOrDefault(x => x != null);
        var xmlDoc = GeneralUtils.ToXmlDocument(decodedSingleUseToken);
        var namespaces = new Dictionary<string, string>
        {
            {"saml2p", Namespaces.Saml2P},
            {"saml2", Namespaces.Saml2Assertion},
            {"saml1p", Namespaces.Saml1P},
            {"saml1", Namespaces.Saml1Assertion}
        };

        // saml/glb2 username
        username ??= CreateInvitationUsernameSaml(xmlDoc, namespaces);
        
        // check for non-conforming SAML Responses that don't follow spec
        username ??= samlRegex.Select(regex => GeneralUtils.Parse(decodedSingleUseToken, regex)).FirstOrDefault(x => x != null);
        
        if (username is null)
        {
            Log.Warn("Unable to parse username from SAML Response");
        }

        return username != null;
    }

    private bool SamlHasUserNameAttribute(SamlUserNameAttributeOptions optionsSelection,  out string? ret)
    {
        ret = null;
        
        if (Token is null)
        {
            return false;
        }
        
        if (!optionsSelection.NameAttributeUsesExtendedCharacters && String.IsNullOrEmpty(optionsSelection.UserNameAttributeToLookFor))
        {
            Log.Warn("Options don't specify allowed characters or name to look for. Unable to parse");
            return false;
        }
        
        // glb username(old)
        ret = GeneralUtils.Parse(Token, @"email=""mail:(.*?)""");
        
        // Generic email= in other providers
        ret ??= GeneralUtils.Parse(Token, @"email=""(.*?)""");

        try
        {
            // Both matches above are overwritten here, so the raw-token results count only when
            // unescaping or decoding throws.
            var samlResponseEncoded = Uri.UnescapeDataString(Token)!;
            var samlResponse = Convert.FromBase64String(samlResponseEncoded);
            var singleUseToken = Encoding.UTF8.GetString(samlResponse);

            // glb username(old)
            ret = GeneralUtils.Parse(singleUseToken, @"email=""mail:(.*?)""");
            
            // Generic email= in other providers
            ret ??= GeneralUtils.Parse(singleUseToken, @"email=""(.*?)""");

            var xmlDoc = GeneralUtils.ToXmlDocument(singleUseToken);
            
            var namespaces = new Dictionary<string, string>
            {
                {"saml2p", Namespaces.Saml2P},
                {"saml2", Namespaces.Saml2Assertion},
                {"saml1p", Namespaces.Saml1P},
                {"saml1", Namespaces.Saml1Assertion}
            };

            // saml/glb2 username
            ret ??= CreateInvitationUsernameSaml(xmlDoc, namespaces);

            // custom saml provider username
            ret ??= CreateFromCustomSaml(xmlDoc, namespaces, optionsSelection);

            // check for non-conforming SAML Responses that don't follow spec or allow extended characters
            ret ??= GeneralUtils.Parse(singleUseToken, @"\/claims\/name.{2}>(.*?)(\]{2})?</"); // <NameID> in XML

            ret ??= GeneralUtils.Parse(singleUseToken, @"\/claims\/nameidentifier.{2}>(.*?)(\]{2})?</"); // <NameID> in XML
        }
        catch (Exception ex)
        {
            Log.Warn("Failed decoding SamlResponse from base 64. " + ex.Message + ".");
        }

        return ret != null;
    }

    private string? CreateInvitationUsernameSaml(XmlDocument doc, IDictionary<string, string> ns)
    {
        const string nameIdXpath = @"//*/saml2:NameID";
        const string nameIdFormatAttribute = "Format";
        // Only a NameID with an email format, SAML 1.1 or 2.0, is accepted as a username.
        const string nameIdFormatWantedSaml1 = @"urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
        const string nameIdFormatWantedSaml2 = @"urn:oasis:names:tc:SAML:2.0:nameid-format:emailAddress";

        var nameIdNode = doc.Select(nameIdXpath, ns).FirstOrDefault();
        if (nameIdNode is null) {
            return null;
        }

        var nameIdFormat = nameIdNode.GetAttributeValue(nameIdFormatAttribute);
        if (nameIdFormat != nameIdFormatWantedSaml1 && nameIdFormat != nameIdFormatWantedSaml2)
        {
            return null;
        }

        // The first child's value is used, so a NameID whose first child is an element gives null.
        return nameIdNode.ChildNodes.FirstOrDefault()?.Value;
    }

    private string? CreateFromCustomSaml(XmlDocument doc, IDictionary<string, string> ns, SamlUserNameAttributeOptions optionsSelection)
    {
        // The attribute name is inserted into the XPath unescaped, so a name containing a single
        // quote makes the expression invalid.
        var idpXpath = $"//*/saml2:Attribute[@Name='{optionsSelection.UserNameAttributeToLookFor}']";
        var node = doc.Select(idpXpath, ns).FirstOrDefault();
        return node?.ChildNodes.FirstOrDefault()?.FirstChild?.Value;
    }

    #endregion
}
