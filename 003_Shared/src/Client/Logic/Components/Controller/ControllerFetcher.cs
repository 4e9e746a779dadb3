/*
 * Wraps an IRestFetcher to call a controller's REST API. Each public method builds a request
 * contract and, where needed, a bearer header, then sends it through RequestAsync with a
 * "VERB:path" location string. Authentication responses go through
 * RequestAuthenticationResponseAsync, which drops script-running claims and script checksums
 * unless signed DNS-name JWTs vouch for the hostname given at construction. The only mutable state
 * is _oldController: once a controller rejects POST OTP initialization, later calls go straight to
 * the GET variant. ConnectAsync, ResetConnection and Dispose forward to the wrapped fetcher.
 */
using System.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Every request is delegated to the injected fetcher; this class adds location strings, header
/// building, error translation and the verification of script-related authentication data.
/// </summary>
public class ControllerFetcher : IControllerFetcher
{
    /// <summary>
    /// Disposed by Dispose, so this instance ends the lifetime of the fetcher it was given.
    /// </summary>
    private readonly IRestFetcher _fetcher;
    /// <summary>
    /// Compared against the plain names and the SHA-256 hashes inside Verified DNS Names JWTs
    /// before any device scripts are accepted.
    /// </summary>
    private readonly string _hostname;
    private const string UriAuthentication = "/authentication/";
    private const string UriAuthenticationRefresh = "/authentication/refresh-token";
    /// <summary>
    /// The {0} placeholder is filled with the provider Guid by string.Format in
    /// OldInitializeOtpSeedAsync.
    /// </summary>
    private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
    private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
    private const string UriOtpAuthentication = "/authentication/otp/";
    private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
    private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
    private const string UriAuthorization = "/authorization/";
    private const string UriEnterPassword = "/authentication/enter-password";
    private const string UriSignCertificate = "/certificate-authority/csr/client/";
    private const string UriCaCertificate = "/certificate-authority/ca/";
    private const string UriNextCaCertificate = "/certificate-authority/ca/next";
    private const string UriProviderNames = "/identity-providers/";
    private const string UriProviderNamesId = "/identity-providers/by-id/";
    private const string UriDeviceScriptsDownload = "/device-scripts/download";
    /// <summary>
    /// {0} receives the log id and {1} the controller hostname, both inserted by string.Format in
    /// UploadLogsAsync.
    /// </summary>
    private const string UriUploadLogs = "/logs/{0}?hostname={1}";
    private const string UriLogout = "/authentication/logout/";
    /// <summary>
    /// Command value of on-demand claims that RequestAuthenticationResponseAsync removes when the
    /// controller hostname cannot be verified.
    /// </summary>
    private const string DeviceClaimRunScript = "runScript";
    /// <summary>
    /// PEM key tried first when verifying a Verified DNS Names JWT; a match through it is reported
    /// as not test-key signed, so the 7-day limit for test keys does not apply.
    /// </summary>
    private const string VerifiedDnsNamesProdPublicKey =
        "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// Passed as extraTimeout to the fetcher for authorization requests only; other calls use 0
    /// unless a caller supplies a value.
    /// </summary>
    private const int AuthorizationExtraTimeoutSeconds = 5;
    /// <summary>
    /// Starts false and becomes true on the first HttpNotAllowedException from POST OTP
    /// initialization; nothing in this class sets it back.
    /// </summary>
    private bool _oldController = false;

    public ControllerFetcher(IRestFetcher fetcher, string hostname)
    {
        _fetcher = fetcher;
        _hostname = hostname;
    }

    public Task ConnectAsync()
    {
        return _fetcher.ConnectAsync();
    }

    public void Dispose() => _fetcher.Dispose();

    /// <summary>
    /// Produces "Bearer " plus base64 of the JSON AuthTokenContract. A null claimsToken becomes an
    /// empty ClaimsToken string, and UntrustedClaimsToken is filled only when device claims are
    /// passed.
    /// </summary>
    private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken = null)
    {
        AuthTokenContract claimsTokenContract;
        if (deviceClaimsToken != null)
        {
            claimsTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token ?? String.Empty,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
            };
        }
        else
        {
            claimsTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token ?? String.Empty
            };
        }

        var header = new AuthorizationHeader
        {
            Authorization = CreateAuthorizationBearer(claimsTokenContract)
        };

        // Only the length is logged, so the token contents stay out of the debug log.
        Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");

        return header;
    }

    private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
    {
        // Serialized straight to UTF-8 bytes, which Convert.ToBase64String then encodes without
        // any intermediate string.
        var token = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
        return "Bearer " + Convert.ToBase64String(token);
    }
    
    private async Task<TOut> RequestAsync<TOut, TIn>(
        string location, 
        TIn data, 
        AuthorizationHeader? header = null,
        int extraTimeout = 0) where TOut : new()
    {
#pragma warning disable CS8603
        try
        {
            return await _fetcher.FetchAsync<TOut, TIn>(location, data, header, extraTimeout).ConfigureAwait(false);
        }
        catch (HttpNotAcceptableException e)
        {
            // The body of the 406 response is parsed so the thrown exception can carry the
            // controller's error details.
            var contract = NotAcceptableRestErrorContract.FromBody(e.Body);
            throw new ControllerApiVersionIncompatibleException(e.Message, e, contract);
        }
#pragma warning restore CS8603
    }

    public void ResetConnection()
    {
        _fetcher.ResetConnection();
    }

    /// <summary>
    /// Returns the parsed contract and whether a test key verified it. The production key is tried
    /// first, then each test key in order, and the first one that verifies wins. If every key
    /// fails, or the token is malformed (FormatException), it returns (null, false); other
    /// exception types propagate.
    /// </summary>
    private static (VerifiedDnsNamesContract?, bool) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
    {
        try
        {
            try
            {
                // Attempt to verify the signature with the prod/release key
                return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, VerifiedDnsNamesProdPublicKey), false);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test keys.");

                foreach(var key in LicensePublicKeys.LicenseTestPublicKeys)
                {
                    try
                    {
                        return (TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, key), true);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // Fallthrough
                    }
                }
                // e still holds the production-key failure, because the test-key exceptions are
                // swallowed inside the loop.
                Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {e.Message}. Ignoring it.");
            }
        }
        catch (System.FormatException e)
        {
            // Fallthrough
            Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
        }
        return (null, false);
    }
    
    /* 
     * GIVEN: A list of signed JWTs containing a list of Names and Hashes of Names to be verified against the Controller Hostname
     * WHEN: JWTs are valid, i.e. signed by trusted Keys (Prod or Test) and non-expired
     * AND: a JWT signed by a Test Key is valid for at most 7 more days
     * AND: the Controller Hostname is in the list of Names or the Hash of the Controller Hostname is in the list of Hashes
     * THEN: Controller Hostname is verified
     * OTHERWISE: Controller Hostname is not verified
     */
    private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
    {
        // Computed once for the whole loop; the Hashes lists are matched by exact string equality,
        // so they must use the same text format that Crypto.ComputeSha256Hash produces.
        string controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);
        
        Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerHostnameHash}");
        
        // JWTs are checked independently, and the first valid, matching one ends the search with
        // true; invalid or expired ones are only skipped.
        foreach(var jwt in verifiedDnsNamesJwts)
        {
            var (verifiedDnsNames, isTestKeySigned) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
            if (verifiedDnsNames != null)
            {
                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNames.Expiration}, " +
                          $"Names: {verifiedDnsNames.Names.ToArrayString()}, Hashes: {verifiedDnsNames.Hashes.ToArrayString()}");
                
                // Expiration is compared against UTC time, so a JWT whose expiration has already
                // passed is ignored even if its names match.
                if (verifiedDnsNames.Expiration < DateTime.UtcNow)
                {
                     Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                     // Fallthrough
                }
                else
                {
                    // Example: a test-signed JWT expiring in 10 days is skipped, while one
                    // expiring in 3 days proceeds to the name and hash checks.
                    if(isTestKeySigned && (verifiedDnsNames.Expiration - DateTime.UtcNow).TotalDays > 7)
                    {
                        Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                        // Fallthrough
                        continue;
                    }
                    
                    // A null Names or Hashes list just skips that check; matching is exact string
                    // equality, so case and any trailing dot must agree with _hostname.
                    if (verifiedDnsNames.Names != null && verifiedDnsNames.Names.Contains(_hostname))
                    {
                        return true;
                    }

                    if (verifiedDnsNames.Hashes != null && verifiedDnsNames.Hashes.Contains(controllerHostnameHash))
                    {
                        return true;
                    }
                }
                // Fallthrough
            }
            // Fallthrough
        }

        // Fallthrough
        return false;
    }

    /// <summary>
    /// POSTs the contract, parses the claims token and gates device scripts before building
    /// AuthenticationData. The gate runs only when script checksums are present: without verified
    /// DNS names for this hostname, both runScript claims and checksums are dropped. With no
    /// checksums, the claims pass through unchanged.
    /// </summary>
    private async Task<AuthenticationData> RequestAuthenticationResponseAsync<TContract>(
        TContract authenticationContract,
        AuthorizationHeader? authorizationHeader,
        string location,
        int extraTimeout = 0)
    {
        AuthenticationResponseContract? response = await RequestAsync<AuthenticationResponseContract, TContract>(
            $"POST:{location}", authenticationContract, authorizationHeader, extraTimeout).ConfigureAwait(false);

        // A null response body is reported to the user as an internal error instead of failing
        // later on a null dereference.
        if(response is null)
        {
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }

        var claimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken);
        var onDemandClaims = response.OnDemandClaims;
        var deviceScriptChecksums = response.DeviceScriptChecksums;
        
        if(deviceScriptChecksums.Count > 0)
        {
            // If there are no verified DNS Names, ignore all script-related claims (e.g. runScript)
            if(response.VerifiedDnsNamesJwts.Count == 0)
            {
                Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                // Filtering builds a new list that keeps every claim except runScript, so other
                // on-demand claims still reach the caller.
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != DeviceClaimRunScript).ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            }
            // If the controller hostname->hash does not appear in any of the JWTs, we ignore the scripts. 
            else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
            {
                Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != DeviceClaimRunScript).ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            }
        }

        return new AuthenticationData(claimsToken, onDemandClaims, deviceScriptChecksums, response.OnBoardingCookie,
            response.DnsServers, response.DnsSearchDomains, response.BlockLocalDnsRequests, response.EnforceWindowsNetworkProfileAsDomain,
            response.PasswordWarning, response.InactivityTimeoutMinutes, response.NetworkInactivityTimeoutEnabled);
    }

    /// <summary>
    /// Tries POST with the user's password first. If the controller answers with
    /// HttpNotAllowedException, it sets _oldController and retries through the GET variant, which
    /// sends no password. Later calls skip the POST attempt entirely.
    /// </summary>
    public async Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password)
    {
        if(_oldController) return await OldInitializeOtpSeedAsync(claimsToken, providerId);

        // This has sensitive data
        Log.Trace("[InitializeOtpSeed]");
        
        var header = CreateAuthorizationHeader(claimsToken);

        try
        {
            var data = new OtpInitializeRequestContract()
            {
                UserPassword = password,
                ProviderId = providerId.ToString()
            };

            var result = await RequestAsync<OtpInitializationResponseContract, object>(
                "POST:" + UriInitializeOtpSeedPost,
                data,
                header).ConfigureAwait(false);

            // A null response is passed through as null instead of calling ToSeed.
            return result?.ToSeed();
        }
        catch (HttpNotAllowedException)
        {
            // Fallthrough
            _oldController = true;
            Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
        }
        // Reached only after the not-allowed catch, since a successful POST returns inside the try
        // block.
        return await OldInitializeOtpSeedAsync(claimsToken, providerId).ConfigureAwait(false);
    }

    /// <summary>
    /// GET variant that sends no body and puts the provider Guid in the query string.
    /// </summary>
    private async Task<IOtpSeed> OldInitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId)
    {
        // This has sensitive data
        Log.Trace("[InitializeOtpSeed]");
        
        var header = CreateAuthorizationHeader(claimsToken);

        var response = await RequestAsync<OtpInitializationResponseContract, object>(
            "GET:" + string.Format(UriInitializeOtpSeedGet, providerId),
            null,
            header).ConfigureAwait(false);

        return response.ToSeed();
    }

    /// <summary>
    /// Builds the login contract from the provider and device info, attaches the on-boarding
    /// cookie, and adds a bearer header only when an existing claims token is supplied. The
    /// response goes through the script gate like every other authentication response.
    /// </summary>
    public async Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider? provider,
                                                              DeviceInfo deviceInfo,
                                                              ClaimsToken? claimsToken,
                                                              string? onBoardingCookie)
    {
        // Sensitive data
        Log.Debug($"Credentials '{provider}'");

        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        authenticationContract.OnBoardingCookie = onBoardingCookie;

        AuthorizationHeader? header = null;
        if (claimsToken is not null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }

        return await RequestAuthenticationResponseAsync(authenticationContract, header, UriAuthentication)
                                .ConfigureAwait(false);
    }

    /// <summary>
    /// GETs the refresh endpoint and parses only the returned ClaimsToken. The response skips
    /// RequestAuthenticationResponseAsync, so no script gating or other AuthenticationData fields
    /// come from it.
    /// </summary>
    public async Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken)
    {
        Log.Debug("Refreshing ClaimsToken");

        var header = CreateAuthorizationHeader(claimsToken);

        return TokenParser.ParseClaimsToken((await RequestAsync<AuthenticationResponseContract, AuthTokenContract>(
            "GET:" + UriAuthenticationRefresh, null, header).ConfigureAwait(false))?.ClaimsToken);
    }

    /// <summary>
    /// Sends both the claims token and the device claims in one header and allows
    /// AuthorizationExtraTimeoutSeconds on top of the fetcher's timeout.
    /// </summary>
    public async Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        var extraTimeout = AuthorizationExtraTimeoutSeconds;
        try
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
            var contract = await RequestAsync<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization,
                                                           null, authorizationHeader, extraTimeout).ConfigureAwait(false);
            return TokenParser.ParseAuthorizationData(contract);
        }
        catch (ArgumentNullException)
        {
            // System.Text.Json may throw an ArgumentNullException if there is a null key, details inside the exception message
            Log.Error($"System.Text.Json claims there is a null key. {deviceClaimsToken?.ToString()}");
            // A bare throw rethrows with the original stack trace, after the device claims are
            // logged for diagnosis.
            throw;
        }
    }

    /// <summary>
    /// Sent without an authorization header; the caller is identified only by the contract built
    /// from the provider and device info.
    /// </summary>
    public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        // This has sensitive data
        Log.Trace("[InitializeOnBoardingOtpSeed]");

        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);

        var result = await RequestAsync<OtpInitializationResponseContract, LoginContract>("POST:" + UriInitializeOnBoardingOtpSeed,
                            authenticationContract).ConfigureAwait(false);

        return result.ToSeed();
    }

    /// <summary>
    /// The OTP and RADIUS state are embedded in the same login contract used for normal
    /// authentication and posted to the on-boarding endpoint with the caller's extra timeout.
    /// </summary>
    public async Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider,
                                                        ClaimsToken? claimsToken,
                                                        DeviceInfo deviceInfo,
                                                        string otp,
                                                        string onBoardingRadiusState,
                                                        int extraTimeout)
    {
        // This has sensitive data
        Log.Trace("[OnBoardWithOtp]");
        
        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        authenticationContract.Otp = new OnBoardingOtp
        {
            Otp = otp,
            State = onBoardingRadiusState
        };

        AuthorizationHeader? header = null;
        if (claimsToken is not null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }

        return await RequestAuthenticationResponseAsync(authenticationContract, header, UriOnBoardingOtpAuthentication,
                                                        extraTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// A non-null State selects RadiusOtpContract so the state is sent; otherwise a plain
    /// OtpContract is used. info.Timeout becomes the extra timeout, and only the claims token is
    /// returned from the resulting AuthenticationData.
    /// </summary>
    public async Task<ClaimsToken?> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken? claimsToken, OtpRequestInformation info)
    {
        // This has sensitive data
        Log.Debug($"'{info}'");

        // With a null claimsToken the header still exists, carrying an empty ClaimsToken string.
        var header = CreateAuthorizationHeader(claimsToken);

        OtpContract contract;
        if (info.State != null)
        {
            contract = new RadiusOtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId,
                State = info.State,
            };
        }
        else
        {
            contract = new OtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId,
            };
        }

        var response =
            await RequestAuthenticationResponseAsync(contract, header, UriOtpAuthentication, info.Timeout).ConfigureAwait(false);

        return response.ClaimsToken;
    }

    public async Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken? claimsToken, EnterPasswordInfo info)
    {
        // This has sensitive data
        Log.Debug($"'{info}'");

        var header = CreateAuthorizationHeader(claimsToken);
        // ProviderId cases: null RemedyProperties gives null, because null compared with
        // Guid.Empty is unequal and ?.ToString() yields null. An empty Guid also gives null, and
        // any other Guid becomes its string form.
        var contract = new EnterPasswordContract
        {
            ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
            SamlResponse = info.SamlToken,
            IdToken = info.IdToken,
            SignedData = info.SignedData,
            Password = info.Password,
            ProviderId = info.RemedyProperties?.ProviderId != Guid.Empty
                ? info.RemedyProperties?.ProviderId.ToString()
                : null
        };

        var response =
                await RequestAuthenticationResponseAsync(contract, header, UriEnterPassword).ConfigureAwait(false);

        return response.ClaimsToken;
    }

    /// <summary>
    /// POSTs the public key and returns the signed certificate, or null when the response body is
    /// null.
    /// </summary>
    public async Task<string?> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey)
    {
        var header = CreateAuthorizationHeader(claimsToken);
        var data = new PublicKeyContract { PublicKey = publicKey };

        return (await RequestAsync<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate,
                data, header).ConfigureAwait(false))?.Certificate;
    }

    /// <summary>
    /// Sent without an authorization header.
    /// </summary>
    public async Task<string?> GetCaCertificateAsync()
    {
        Log.Debug("Retrieve CaCertificate");

        return (await RequestAsync<CertificateContract, object>("GET:" + UriCaCertificate,
            null).ConfigureAwait(false))?.Certificate;
    }

    public async Task<string?> GetNextCaCertificateAsync(ClaimsToken claimsToken)
    {
        // This has sensitive data
        Log.Debug("Retrieve next CaCertificate");

        var header = CreateAuthorizationHeader(claimsToken);

        return (await RequestAsync<CertificateContract, object>("GET:" + UriNextCaCertificate,
            null, header).ConfigureAwait(false))?.Certificate;
    }

    /// <summary>
    /// The name is escaped with Uri.EscapeDataString so characters such as "/" or spaces stay
    /// inside one path segment; a 404 means the provider does not exist and returns null.
    /// </summary>
    public async Task<ProviderNameObject?> GetProviderByNameAsync(string name)
    {
        try
        {
            return await RequestAsync<ProviderNameObject, object>(
                "GET:" + UriProviderNames + Uri.EscapeDataString(name),
                null).ConfigureAwait(false);
        }
        catch (HttpNotFoundException)
        {
            // Provider not found: a valid response
            return null;
        }
    }

    /// <summary>
    /// Unlike the by-name lookup, an IOException here also yields null instead of propagating.
    /// </summary>
    public async Task<ProviderNameObject?> GetProviderByIdAsync(Guid id)
    {
        try
        {
            return await RequestAsync<ProviderNameObject, object>(
                "GET:" + UriProviderNamesId + Uri.EscapeDataString(id.ToString()),
                null).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpNotFoundException or IOException)
        {
            // Provider not found: a valid response
            return null;
        }
    }

    public async Task<List<DeviceScriptFileContract>?> DownloadScriptsAsync(ClaimsToken claimsToken,
                                                                  IEnumerable<string> scriptsToDownload)
    {
        // This has sensitive data
        Log.Debug("Downloading scripts");

        var header = CreateAuthorizationHeader(claimsToken);

        // Example: ["a b", "c"] gives "/device-scripts/download?name=a+b&name=c", because
        // WebUtility.UrlEncode turns spaces into "+". An empty list gives "?name=" with no value.
        var location = UriDeviceScriptsDownload + "?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode));

        return (await RequestAsync<DeviceScriptFilesContract, object>("GET:" + location, null, header).ConfigureAwait(false))?.Data;
    }

    public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
    {
        // This has sensitive data
        Log.Debug("Uploading logs");

        var header = CreateAuthorizationHeader(claimsToken);
        var location = string.Format(UriUploadLogs, id, controllerHostname);
        // Goes directly to the fetcher, not through RequestAsync, so a 406 here is not turned into
        // ControllerApiVersionIncompatibleException.
        await _fetcher.UploadAsync(location, filePath, header).ConfigureAwait(false);
    }

    public async Task LogOutAsync(ClaimsToken claimsToken)
    {
        // This has sensitive data
        var header = CreateAuthorizationHeader(claimsToken);
        // object is used for both type arguments, so any response body is discarded; only a thrown
        // exception signals failure.
        await RequestAsync<object, object>("POST:" + UriLogout, null, header).ConfigureAwait(false);
    }
}
