using System.Linq;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;
using Shared.Telemetry;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Supports auto sign-in only when the certificate can be used without a PIN typed in the GUI.
/// </summary>
public class CertificateHandler : ProviderHandler, IAutoAuth
{
    private CertificateIdentityProvider _provider;
    private readonly ISecureStorage _secureStorage;
    private readonly bool _autoAuth;

    /// <summary>
    ///     Handler for client certificate (PKI) authentication.
    /// </summary>
    /// <param name="provider"></param>
    public CertificateHandler(CertificateIdentityProvider provider, ISecureStorage secureStorage, bool autoAuth) :
        base(provider)
    {
        _provider = provider;
        _secureStorage = secureStorage;
        _autoAuth = autoAuth;
    }

    /// <summary>
    /// A PIN prompt needs the user, so auto sign-in is turned off whenever GuiPinRequired is set,
    /// even if it was configured on.
    /// </summary>
    public bool AutoAuth => _autoAuth && !_provider.GuiPinRequired;

    /// <summary>
    ///     Create a new instance of the EnterPasswordCertificateAction or EnterPasswordCertificatePinAction.
    ///     Which one depends on if the PIN code is needed for the certificate.
    /// </summary>
    /// <param name="id">The id of the parent action</param>
    /// <param name="message">Message from the challenge.</param>
    /// <param name="remedyProperties">Initial action a user has to do to fix their
    /// access</param>
    /// <returns></returns>
    public override async Task<IUserAction> CreateEnterPasswordActionAsync(string id, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        // Update selected certificate in case something changed while waiting for sign in e.g.
        // The token is renewed and a new certificate is present, but there aren't any other options
        // that requires user interaction.
        await UpdateCertificateAsync().ConfigureAwait(false);

        if (_provider.GuiPinRequired)
        {
            return new EnterPasswordCertificatePinAction(id, signingMessage: message, remedyProperties,
                pin =>
                {
                    // The PIN is copied into a SecureString that is disposed as soon as signing
                    // returns. A null PIN is passed through as null.
                    using var securePin = pin != null ? pin.ToSecureString() : null;
                    return _provider.CreateSignedData(securePin);
                }, groupId);
        }

        // No PIN is needed, so the data is signed with a null secure PIN.
        return new EnterPasswordCertificateAction(id, signingMessage: message, remedyProperties,
            () => _provider.CreateSignedData(null), groupId);
    }

    public override async Task<RenewUserAction> CreateRenewActionAsync()
    {
        // Update selected certificate in case something changed while waiting for sign in e.g.
        // The token is renewed and a new certificate is present, but there aren't any other options
        // that requires user interaction.
        await UpdateCertificateAsync().ConfigureAwait(false);

        // The check runs after UpdateCertificateAsync, so it reflects the certificate just
        // reloaded from storage.
        if (!_provider.GuiPinRequired)
        {
            return new RenewCertificateAction(Provider.Name);
        }

        return new RenewCertificatePinAction(Provider.Name);
    }

    private async Task UpdateCertificateAsync()
    {
        var certificates = await _secureStorage.FetchAuthenticationCertificatesAsync().ConfigureAwait(false);

        // The match is by Id only. If no certificate is selected, or the stored one is gone, the
        // current selection is left unchanged rather than cleared.
        var newSelectedCertificate =
            certificates.FirstOrDefault(cert => cert.Id == _provider.SecureCertificate?.Id);

        if (newSelectedCertificate != null)
        {
            _provider.SecureCertificate = newSelectedCertificate;
        }
    }
}
