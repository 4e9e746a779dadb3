using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Class allowing communication with the controller via .Net core protocol.
/// </summary>
public class ControllerCoreApi
{
    private readonly ControllerFetcherFactory _factory;
    /// <summary>
    /// Passed unchanged to every fetcher the factory creates, including the short-lived ones used
    /// for CA certificate lookup.
    /// </summary>
    private readonly int _connectionTimeout;
    private IControllerFetcher _implementation;

    private string _overrideSrcIp;
    public ControllerUrl ControllerUrl { get; private set; }

    /// <summary>
    /// API_VERSION: The version of the API we are going to use to contact the controller.
    /// </summary>
    private int ApiVersionInUse => 4;

    /// <summary>
    ///     Value indicating whether this instance is initialized.
    /// </summary>
    /// <value>
    ///     <c>true</c> if this instance is initialized; otherwise, <c>false</c>.
    /// </value>
    public bool IsInitialized => _implementation != null;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
        // The handler re-reads the provider on every update, so fetchers created after a change
        // use the new source IP while an already connected fetcher keeps the value it was created
        // with until the next reinitialize or certificate fetch.
        overrideSrcIpProvider.OnOverrideSrcUpdated += () => _overrideSrcIp = overrideSrcIpProvider.OverrideSrcIp;
        _connectionTimeout = connectionTimeout;
        _factory = new ControllerFetcherFactory();
    }

    /// <summary>
    ///     Initializes this ControllerCore instance.
    /// </summary>
    /// <param name="controllerUrl">The controller URL.</param>
    /// <param name="caCertificate">Certificate of the issuing authority.</param>
    public async Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate)
    {
        // The URL is stored before connecting, so it reflects the requested controller even when
        // the connection attempt fails.
        ControllerUrl = controllerUrl;
        await ReinitializeFetcherAsync(controllerUrl, ApiVersionInUse, caCertificate).ConfigureAwait(false);
    }

    /// <summary>
    ///     Reinitializes the fetcher with a new version.
    /// </summary>
    /// <param name="controllerUrl">The controller URL.</param>
    /// <param name="apiVersion">The API version.</param>
    public async Task ReinitializeFetcherAsync(ControllerUrl controllerUrl, int apiVersion, string caCert)
    {
        ControllerUrl = controllerUrl;

        // The previous fetcher is disposed before the new one is created; if creation or
        // connecting then throws, _implementation still points at the disposed instance and
        // IsInitialized keeps reporting true.
        _implementation?.Dispose();

        // The fetcher is built with the current _overrideSrcIp and the CA certificate passed here,
        // so a later source-IP change only takes effect after this method runs again.
        _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);

        // Connecting happens after the field is assigned, so callers racing with this method can
        // observe a fetcher that is not yet connected.
        await _implementation.ConnectAsync().ConfigureAwait(false);
    }

    public void CleanUp()
    {
        if (_implementation != null)
        {
            _implementation.Dispose();
            // Clearing the field makes IsInitialized false and makes later calls throw until
            // InitializeAsync or ReinitializeFetcherAsync runs again.
            _implementation = null;
        }
    }

    /// <summary>
    /// Every controller call except LogOutAsync and ResetConnection goes through this check, so
    /// using the API before InitializeAsync fails with InvalidOperationException rather than a null
    /// reference.
    /// </summary>
    private void CheckInitialized()
    {
        if (_implementation == null)
        {
            throw new InvalidOperationException("Controller API is not initialized");
        }
    }

    private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
    {
        // A caCert of null is passed when the expected authority certificate is not yet known, as
        // in the CA certificate lookup.
        return _factory.CreateControllerFetcher(apiVersion, controllerUrl, _overrideSrcIp, caCert, _connectionTimeout);
    }


    /// <summary>Gets the next ca certificate.</summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <returns>A Task&lt;System.String&gt; representing the asynchronous operation.</returns>
    public async Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken)
    {
        CheckInitialized();
        // CheckInitialized already throws when no fetcher exists, so the null branch is only
        // reached if _implementation is cleared between the check and this read.
        return _implementation == null ? null :  await _implementation.GetNextCaCertificateAsync(claimsToken).ConfigureAwait(false);
    }

    /// <summary>Gets the certificate by controller URL.</summary>
    /// <param name="controllerUrl">The controller url.</param>
    /// <returns>A Task&lt;System.String&gt; representing the asynchronous operation.</returns>
    public async Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
    {
        try
        {
            return await GetCaCertificateAsync(controllerUrl, ApiVersionInUse).ConfigureAwait(false);
        }
        catch (ControllerApiVersionIncompatibleException e)
        {
            // Retries once with the highest version the controller reported; a second
            // incompatibility from that retry is not caught and propagates to the caller.
            return await GetCaCertificateAsync(controllerUrl, e.MaxVersion).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Gets the ca certificate based on controller URL and api version to use when communicating with it.
    /// </summary>
    /// <param name="controllerUrl">The controller URL.</param>
    /// <param name="apiVersion">The api version.</param>
    /// <returns>Task&lt;System.String&gt;.</returns>
    private async Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl, int apiVersion)
    {
        // Always use a new ControllerFetcherImpl when getting a ca-certificate as we don't know
        // the contained certificates if any that we can pass on to the factory.
        var certFetcher = CreateFetcherImpl(controllerUrl, apiVersion, null);
        try
        {
            await certFetcher.ConnectAsync().ConfigureAwait(false);
            return await certFetcher.GetCaCertificateAsync().ConfigureAwait(false);
        }
        finally
        {
            // The temporary fetcher is disposed on every path, including a failed connect, so it
            // never replaces or leaks alongside the long-lived fetcher held in _implementation.
            certFetcher?.Dispose();
        }
    }

    /// <summary>
    ///     Gets the identity provider by name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns>Task&lt;IdentityProvider&gt;.</returns>
    public async Task<ProviderNameObject> GetIdentityProviderByNameAsync(string name)
    {
        CheckInitialized();
        // The returned provider may be null when the fetcher finds no match; callers must handle
        // that as well as exceptions.
        return _implementation == null ? null : await _implementation.GetProviderByNameAsync(name).ConfigureAwait(false);
    }

    /// <summary>
    ///     Gets the identity provider by id.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns>Task&lt;IdentityProvider&gt;.</returns>
    public async Task<ProviderNameObject> GetIdentityProviderByIdAsync(Guid id)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.GetProviderByIdAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs the VPN certificate.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <param name="rsaPublicKey">The RSA public key.</param>
    /// <returns>Task&lt;System.String&gt;.</returns>
    public async Task<string> SignVpnCertificateAsync(
        ClaimsToken token,
        string rsaPublicKey)
    {
        CheckInitialized();
        // The public key string is forwarded as given; its format is defined by the fetcher and
        // the controller.
        return _implementation == null ? null : await _implementation.SignVpnCertificateAsync(token, rsaPublicKey).ConfigureAwait(false);
    }

    /// <summary>
    ///     Downloads the scripts.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="scriptsToDownload">The scripts to download.</param>
    /// <returns>Task&lt;List&lt;DeviceScriptFileContract&gt;&gt;.</returns>
    public async Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
    {
        CheckInitialized();
        return _implementation == null
            ? null
            : await _implementation.DownloadScriptsAsync(claimsToken, scriptsToDownload).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the claims token asynchronous.
    /// </summary>
    /// <param name="provider">The provider.</param>
    /// <param name="deviceInfo">The device information.</param>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="onBoardingCookie">Optional cookie from onboarding</param>
    /// <returns>Task&lt;AuthenticationData&gt;.</returns>
    public async Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.GetClaimsTokenAsync(provider, deviceInfo, claimsToken, onBoardingCookie).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the claims token asynchronous.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <returns>Task&lt;ClaimsToken&gt;.</returns>
    public async Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.RefreshClaimsTokenAsync(claimsToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the enter password claims token asynchronous.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="info">The information.</param>
    /// <returns>Task&lt;ClaimsToken&gt;.</returns>
    public async Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.GetEnterPasswordClaimsTokenAsync(claimsToken, info).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the otp authentication claims token asynchronous.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="info">The information.</param>
    /// <returns>Task&lt;ClaimsToken&gt;.</returns>
    public async Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info) 
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.GetOtpAuthenticationClaimsTokenAsync(claimsToken, info).ConfigureAwait(false);
    }

    /// <summary>
    ///     Ons the board with one time password asynchronous.
    /// </summary>
    /// <param name="provider">The identity provider.</param>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="deviceInfo">The device info.</param>
    /// <param name="otp">The otp.</param>
    /// <param name="radiusState">State (cookie) received from server, in case of RADIUS authentication.</param>
    /// <param name="timeout">time to wait until the task is cancelled</param>
    /// <returns>Task&lt;System.Boolean&gt;.</returns>
    public async Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider,
        ClaimsToken claimsToken,
        DeviceInfo deviceInfo,
        string otp,
        string radiusState,
        int timeout)
    {
        CheckInitialized();
        // The timeout is forwarded unchanged to the fetcher, which decides its unit and how
        // cancellation is applied.
        return _implementation == null ? null : await _implementation.OnBoardWithOtpAsync(provider, claimsToken, deviceInfo, otp, radiusState, timeout).ConfigureAwait(false);
    }

    /// <summary>
    ///     Initializes the one time password seed.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="providerId">The provider id.</param>
    /// <param name="password">The password.</param>
    /// <returns>A Task&lt;IOtpSeed&gt; representing the asynchronous operation.</returns>
    public async Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.InitializeOtpSeedAsync(claimsToken, providerId, password).ConfigureAwait(false);
    }

    /// <summary>
    ///     Initializes the one time password seed without a claimsToken.
    /// </summary>
    public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        CheckInitialized();
        return _implementation == null
            ? null
            : await _implementation.InitializeOnBoardingOtpSeedAsync(provider, deviceInfo).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorizes the specific device-claims-token for the resources/URLs it is entitled to.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    /// <param name="deviceClaimsToken">The device claims token.</param>
    /// <returns>Task&lt;AuthorizationData&gt;.</returns>
    public async Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        CheckInitialized();
        return _implementation == null ? null : await _implementation.AuthorizeAsync(claimsToken, deviceClaimsToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Upload logs to controller.
    /// </summary>
    public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string hostname)
    {
        // Throws when uninitialized; the following null check only guards against the field being
        // cleared concurrently.
        CheckInitialized();
        if (_implementation != null)
        {
            await _implementation.UploadLogsAsync(claimsToken, filePath, id, hostname).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resets the connection of the current fetcher, if any.
    /// </summary>
    public void ResetConnection()
    {
        // Does nothing when no fetcher exists, so it is safe to call before initialization or
        // after CleanUp.
        _implementation?.ResetConnection();
    }

    /// <summary>
    /// Logs out asynchronous.
    /// </summary>
    /// <param name="claimsToken">The claims token.</param>
    public async Task LogOutAsync(ClaimsToken claimsToken)
    {
        // Unlike the other calls this does not throw when uninitialized; logging out without a
        // fetcher is silently a no-op so clean-up paths can call it unconditionally.
        if (_implementation != null)
        {
            await _implementation.LogOutAsync(claimsToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Class used when sending additional headers to the Controller.
/// </summary>
public class AuthorizationHeader
{
    /// <summary>
    /// Gets or sets the authorization.
    /// </summary>
    /// <value>The authorization.</value>
    public string Authorization { get; set; }
}
