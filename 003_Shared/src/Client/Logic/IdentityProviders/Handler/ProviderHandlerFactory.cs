/*
 * Builds the handler that runs sign-in for a given identity provider, holding the dependencies the
 * concrete handlers need. CreateProviderHandler defers to the provider's own CreateHandler, which
 * calls back into one of the typed Create methods here. Every SAML and OIDC handler built here
 * shares one ExternalAuthenticationHandler.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory
{
    private readonly ISecureStorage _secureStorage;
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
    private readonly AppSettings _appSettings;
    private readonly ISettingsManager _settingsManager;

    public ProviderHandlerFactory(ISecureStorage secureStorage,
        ExternalAuthenticationHandler externalAuthenticationHandler, AppSettings appSettings,
        ISettingsManager settingsManager)
    {
        _secureStorage = secureStorage;
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// The provider decides which typed method to call and which app setting supplies its auto-auth
    /// flag. SAML, for example, passes AutoSaml.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy)
    {
        return provider.CreateHandler(this, _appSettings, isRemedy);
    }

    public SamlHandler CreateSamlHandler(SamlProvider samlProvider, bool autoAuth, bool isRemedy)
    {
        return new SamlHandler(samlProvider, _externalAuthenticationHandler, autoAuth, isRemedy);
    }

    public OidcHandler CreateOidcHandler(OidcProvider oidcProvider, string browserHost, bool autoAuth, bool isRemedy)
    {
        return new OidcHandler(oidcProvider, _externalAuthenticationHandler, _secureStorage, _settingsManager,
            autoAuth, isRemedy, browserHost);
    }

    public CertificateHandler CreateCertificateHandler(CertificateIdentityProvider provider, bool autoAuth)
    {
        return new CertificateHandler(provider, _secureStorage, autoAuth);
    }
}
