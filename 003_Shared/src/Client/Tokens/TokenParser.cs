/*
 * Turns JWT strings and authorization responses into the client's token and settings objects, and
 * encodes device claims as Base64 JSON. ParseJwt is the hub: it splits the token into three
 * dot-separated parts and decodes the base64url header. When given a PEM key it checks an RSA
 * signature, then deserializes the payload, inflating it first when the header marks it as
 * deflated. ParseAuthorizationData parses each site's entitlement token through ParseJwt, maps the
 * contracts into SiteInfo, EntitlementToken and SiteEntitlements, then parses the claims token and
 * client settings. The only state is one shared serializer options instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Utility;
using Log = Shared.Debug.Log;

namespace Shared.Client.Tokens;

public static class TokenParser
{
    /// <summary>
    /// Lets enum-typed header fields such as Zip be read from their string names rather than
    /// numbers; only the header is deserialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions StringEnumOptions =
        new() { Converters = { new JsonStringEnumConverter() } };
    
    /// <summary>
    /// Builds ClaimsTokenInfo from the contract, treating a null contract or missing fields as
    /// empty strings. The UPN is the second entry of the list GetCns returns for the distinguished
    /// name, and with fewer than two entries it is empty.
    /// </summary>
    private static ClaimsTokenInfo ParseConvertedClaimsToken(ClaimsTokenContract claimsToken)
    {
        var cns = DistinguishedNameParsing.GetCns(claimsToken?.DistinguishedName);
        var upn = cns.Count >= 2 ? cns[1] : "";
        return new ClaimsTokenInfo(
            claimsToken?.TokenId ?? "",
            claimsToken?.DistinguishedName ?? "",
            upn,
            DateTime.Parse(claimsToken?.Expires ?? "")
        );
    }

    /// <summary>
    /// Serializes the device claims' Plain values under a "plain" JSON property and returns them as
    /// standard Base64, not the base64url form used inside JWTs.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) =>
        Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(
        new Tokens.Contracts.DeviceClaimsTokenContract
        {
                Plain = deviceClaimsToken.Plain.ToDictionary()
        }));

    /// <summary>
    /// Converts base64url to standard Base64: '-' and '_' become '+' and '/', and '=' padding is
    /// added up to a multiple of four. For example, "ab-_cd" (length 6) becomes "ab+/cd==", because
    /// 6 % 4 is 2 and so two pads are added.
    /// </summary>
    private static string NormalizeJwtBase64Encoding(string base64)
    {
        string? fixedString = base64.Trim().Replace('-', '+').Replace('_', '/');
        if (fixedString.Length % 4 > 0)
        {
            fixedString += new string('=', 4 - fixedString.Length % 4);
        }

        return fixedString;
    }

    private static byte[] FixAndParseJwtBase64(string base64) => Convert.FromBase64String(NormalizeJwtBase64Encoding(base64));

    /// <summary>
    /// Every caller relies on exactly three segments (header, payload, signature); a token with
    /// more or fewer dots is rejected with FormatException.
    /// </summary>
    private static string[] SplitJwt(string jwt)
    {
        var split = jwt.Split('.');
        if (split.Length != 3)
        {
            Log.Debug($"Broken JWT: {jwt}");
            throw new FormatException("Token format was not in three parts.");
        }

        return split;
    }

    /// <summary>
    /// Decodes only the first segment; a JSON literal null yields null, which ParseJwt turns into a
    /// FormatException.
    /// </summary>
    private static JwtHeaderContract? ParseJwtHeader(string jwt)
    {
        string headerBase64 = SplitJwt(jwt)[0];
        return JsonSerializer.Deserialize<JwtHeaderContract>(
            FixAndParseJwtBase64(headerBase64), StringEnumOptions);
    }

    private static byte[] ParseJwtContentToBytes(string jwt)
    {
        string contentBase64 = SplitJwt(jwt)[1];
        return FixAndParseJwtBase64(contentBase64);
    }

    /// <summary>
    /// Parses a JWT payload into T. When a PEM key is given, the signature is checked before the
    /// payload is read, so a bad signature throws CryptographicException and nothing is returned;
    /// without a key, no verification happens. The header, signature and payload steps each split
    /// the token again.
    /// </summary>
    public static T? ParseJwt<T>(string jwt, string? verifyWithPublicKeyPem = null)
    {
        JwtHeaderContract? jwtHeader = ParseJwtHeader(jwt);
        if (jwtHeader == null)
        {
            throw new FormatException("JWT header could not be parsed.");
        }

        if (verifyWithPublicKeyPem != null)
        {
            Log.Debug("Verifying JWT signature.");
            // Only RSA with SHA-256 or SHA-512 is accepted; any other alg value, including a
            // missing one, throws FormatException.
            HashAlgorithmName algorithmName = jwtHeader.Algorithm switch
            {
                "RS256" => HashAlgorithmName.SHA256,
                "RS512" => HashAlgorithmName.SHA512,
                _ => throw new FormatException(
                    $"JWT algorithm '{jwtHeader.Algorithm}' is not supported for verification.")
            };

            if (!VerifyJwtSignature(jwt, verifyWithPublicKeyPem, algorithmName))
            {
                throw new CryptographicException("JWT signature verification failed.");
            }
            
            Log.Debug("JWT signature verification succeeded.");

        }

        byte[] contentBytes = ParseJwtContentToBytes(jwt);
        // The payload is read as plain JSON unless the header's zip field equals DEF, in which
        // case it is inflated first.
        if (jwtHeader.Zip != Zip.DEF)
        {
            return Utility.Json.Serializer.ToObject<T>(contentBytes);
        }
        else
        {
            return DecompressToken<T>(contentBytes);
        }
    }
    
    /// <summary>
    /// The signed bytes are the UTF-8 encoding of the first two segments exactly as they appear in
    /// the token, still base64url-encoded and joined by a dot; only the signature segment is
    /// decoded. Verification uses PKCS#1 v1.5 padding, which RS256 and RS512 specify.
    /// </summary>
    private static bool VerifyJwtSignature(string jwt, string publicKeyPem, HashAlgorithmName algorithmName)
    {
        string[] parts = SplitJwt(jwt);
        string signingInput = $"{parts[0]}.{parts[1]}";
        string signatureBase64 = parts[2];

        using RSA publicKey = RSA.Create();
        publicKey.ImportFromPem(publicKeyPem.AsSpan());

        return publicKey.VerifyData(
            Encoding.UTF8.GetBytes(signingInput),
            FixAndParseJwtBase64(signatureBase64),
            algorithmName,
            RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Maps the site's protocol string to a handshake kind. Matching is exact and case-sensitive,
    /// and any other value, null included, yields Tls; for example, "quic" gives Tls, not Quic.
    /// </summary>
    private static ConnectionHandshake CreateConnectionHandshake(string value)
    => value switch
    {
        "QUIC" => ConnectionHandshake.Quic,
        "DTLS" => ConnectionHandshake.Dtls,
        _ => ConnectionHandshake.Tls,
    };

    /// <summary>
    /// Skips the first two bytes of the payload before handing the rest to DeflateStream, which
    /// reads raw deflate data, so the payload must carry a two-byte header ahead of it. The JSON is
    /// deserialized straight from the decompressing stream.
    /// </summary>
    private static T? DecompressToken<T>(byte[] input)
    {
        using var uncompressed = new MemoryStream(input);
        uncompressed.ReadByte();
        uncompressed.ReadByte();
        using var stream = new DeflateStream(uncompressed, CompressionMode.Decompress);
        return Utility.Json.Serializer.ToObject<T>(stream);
    }
    
    /// <summary>
    /// Rejects a null JWT with InvalidClaimsTokenException. No key is passed, so ParseJwt does not
    /// check the signature here. The raw JWT string is kept alongside the parsed info.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string claimsTokenJwt)
    {
        if (claimsTokenJwt == null)
        {
            throw new InvalidClaimsTokenException("Cannot parse null claims token JWT.");
        }
        
        var claimsTokenContract = ParseJwt<ClaimsTokenContract>(claimsTokenJwt);
        return new ClaimsToken(claimsTokenJwt, ParseConvertedClaimsToken(claimsTokenContract));
    }

    /// <summary>
    /// A null response yields empty entitlement and rule lists, false flags, and null settings and
    /// claims token. Every site must parse: one bad entitlement token throws and aborts the whole
    /// result.
    /// </summary>
    public static AuthorizationData ParseAuthorizationData(
        AuthorizationResponseContract? authorizationResponse)
    {
        var entitlements = new List<EntitlementToken>();
        foreach (var site in authorizationResponse?.Sites ?? [])
        {
            var entitlement = ParseEntitlementToken(site);
            entitlements.Add(entitlement);
        }

        // Copies the rules into a new list, so the result does not share the response's
        // collection.
        var ringfenceRules = new List<RingfenceRuleContract>(authorizationResponse?.RingfenceRules ?? []);
        var claimsToken = (authorizationResponse?.ClaimsToken == null) ? null : ParseClaimsToken(authorizationResponse.ClaimsToken);
        var controllerDefinedClientSettings = ParseClientSettings(authorizationResponse?.ClientSettings);

        // siteEntitlements lines up index for index with tokens, taking each token's
        // SiteEntitlements in site order.
        return new AuthorizationData(
            tokens:entitlements,
            siteEntitlements: entitlements.Select(token => token.SiteEntitlements).ToList(),
            ringfenceRules: ringfenceRules,
            tamperProofing: authorizationResponse?.TamperProofing ?? false,
            clientUpdateUrl: authorizationResponse?.ClientUpdateUrl,
            forceClientUpdate: authorizationResponse?.ForceClientUpdate ?? false,
            proxyAutoConfigUrl: authorizationResponse?.ProxyAutoConfig?.Url,
            proxyAutoConfigPersist: authorizationResponse?.ProxyAutoConfig?.Persist ?? false,
            trustedNetworkCheckDnsSuffix: authorizationResponse?.TrustedNetworkCheck?.DnsSuffix,
            messageOfTheDay: authorizationResponse?.MessageOfTheDay,
            claimsToken: claimsToken,
            clientSettings: controllerDefinedClientSettings,
            helpUrl: authorizationResponse?.HelpUrl,
            profileSettings: authorizationResponse?.ProfileSettings,
            dnsSettings: authorizationResponse?.DnsSettings ?? [],
            blockLocalDnsRequests: authorizationResponse?.BlockLocalDnsRequests ?? false
        );
    }

    /// <summary>
    /// Requires a non-empty entitlement JWT, a non-null parsed payload and a non-empty Expires
    /// value, logging and throwing InvalidOperationException when any is missing. Expires goes
    /// through DateTime.Parse, so a date that cannot be parsed throws FormatException.
    /// </summary>
    private static EntitlementToken ParseEntitlementToken(SiteInfoContract siteInfoContract)
    {
        if (string.IsNullOrEmpty(siteInfoContract.EntitlementToken))
        {
            Log.Error("Unable to parse entitlement token for site info contract: entitlement token is null or empty.");
            throw new InvalidOperationException("Unable to parse entitlement token for site info contract: entitlement token is null or empty.");
        }

        var tokenContract = ParseJwt<EntitlementTokenContract>(siteInfoContract.EntitlementToken);
        if (tokenContract == null)
        {
            Log.Error("Unable to parse entitlement token for site info contract: token contract parsing returned null.");
            throw new InvalidOperationException("Unable to parse entitlement token for site info contract: token contract parsing returned null.");
        }
            
        if (string.IsNullOrEmpty(tokenContract.Expires))
        {
            Log.Error("Unable to parse entitlement token for site info contract. Expires is null.");
            throw new InvalidOperationException("Unable to parse entitlement token for site info contract. Expires is null.");
        }

        var tokenInfo = new EntitlementTokenInfo(
            tokenContract.TokenId, 
            tokenContract.AllocatedIp.V4, 
            tokenContract.AllocatedIp.V6,
            DateTime.Parse(tokenContract.Expires));
        
        var siteEntitlements = ParseSiteEntitlements(siteInfoContract.SiteName, tokenContract);
        var jwt = siteInfoContract.EntitlementToken;
        // Every gateway of a site gets the same handshake, derived from the site's single
        // VpnProtocol value, while Routing supplies routes, excluded routes and the
        // entitlement-based routing flag.
        var siteInfo = new SiteInfo(
            siteInfoContract.SiteName,
            siteInfoContract.Description,
            siteInfoContract.SiteId,
            siteInfoContract.TokenVersion,
            siteInfoContract.ApiVersion,
            siteInfoContract.Routing.Routes,
            siteInfoContract.Routing.ExcludedRoutes,
            siteInfoContract.Gateways
                .Select(gateway => new GatewayInfo
                {
                    Name = gateway.Name,
                    VpnProtocol = CreateConnectionHandshake(siteInfoContract.VpnProtocol),
                    Host = gateway.Host,
                    Weight = gateway.Weight
                }).ToList(),
            siteInfoContract.ConnectionBrokers
                .Select(gateway => new ConnectionBrokerInfo
                {
                    Name = gateway.Name,
                    Host = gateway.Host,
                }).ToList(),
            siteInfoContract.SpaKeyName,
            siteInfoContract.SpaKey,
            siteInfoContract.Routing.EntitlementBasedRouting);

        return new EntitlementToken(jwt, tokenInfo, siteInfo, siteEntitlements);

    }

    /// <summary>
    /// Prefers the AppShortcuts list when it has items and returns that same list instance.
    /// Otherwise it wraps the single AppShortcut in a new list, or returns an empty list when both
    /// are absent. For example, a contract with an empty list and one AppShortcut yields a one-item
    /// list.
    /// </summary>
    private static List<AppShortcutContract> ParseAppShortCuts(EntitlementContract contract)
    {
        var appShortcutContracts = new List<AppShortcutContract>();
        var appShortcutContractList = contract.AppShortcuts;
        if (appShortcutContractList != null && appShortcutContractList.Count > 0)
        {
            return contract.AppShortcuts;
        }

        if (contract.AppShortcut != null)
        {
            appShortcutContracts.Add(contract.AppShortcut);
        }

        return appShortcutContracts;
    }
    
    /// <summary>
    /// Copies each entitlement contract into an Entitlement, converting its actions one by one and
    /// resolving shortcuts through ParseAppShortCuts. Conditions, policy names and brokered
    /// entitlements are passed through unchanged.
    /// </summary>
    private static SiteEntitlements ParseSiteEntitlements(string siteName, EntitlementTokenContract tokenContract) =>
        new()
        {
            Name = siteName,
            Entitlements = tokenContract.Entitlements.Select(
                contract => new Entitlement
                {
                    Name = contract.Name,
                    Conditions = contract.Conditions,
                    Actions = contract.Actions.Select(actionContract =>
                        new EntitlementAction
                        {
                            Action = actionContract.Action,
                            Ports = actionContract.Ports,
                            Types = actionContract.Types,
                            Hosts = actionContract.Hosts,
                            Subtype = actionContract.Subtype
                        }).ToList(),
                    AppShortcuts = ParseAppShortCuts(contract),
                    PolicyNames = contract.PolicyNames,
                    PrimarySite = contract.PrimarySite
                }).ToList(),
            BrokeredEntitlements = tokenContract.BrokeredEntitlements,
        };

    /// <summary>
    /// Returns null when the response carries no settings. Each string field goes through
    /// Enum.TryParse, whose result is ignored, so a null or unrecognized value leaves the enum's
    /// default zero value. A value that differs only in letter case counts as unrecognized, because
    /// the matching is case-sensitive.
    /// </summary>
    private static ControllerDefinedClientSettings? ParseClientSettings(ClientSettingsContract? contract)
    {
        if (contract == null)
        {
            return null;
        }
        
        Enum.TryParse(contract.AttentionLevel, out AttentionLevelSetting attentionLevelSetting);
        Enum.TryParse(contract.AutoStart, out Toggle autoStart);
        Enum.TryParse(contract.SamlAutoSignIn, out Toggle samlAutoSignIn);

        Enum.TryParse(contract.EntitlementsList, out ShowOrHide entitlementList);
        Enum.TryParse(contract.AddRemoveProfiles, out ShowOrHide addRemoveProfiles);
        Enum.TryParse(contract.KeepMeSignedIn, out Toggle keepMeSignedIn);
        Enum.TryParse(contract.Quit, out ShowOrHide quit);
        Enum.TryParse(contract.SignOut, out ShowOrHide signOut);
        Enum.TryParse(contract.Suspend, out ShowOrHide suspend);
        Enum.TryParse(contract.NewUserOnboarding, out ShowOrHide newUserOnboarding);

        return new ControllerDefinedClientSettings
        {
            AttentionLevel = attentionLevelSetting,
            AutoStart = autoStart,
            SamlAutoSignIn = samlAutoSignIn,
            KeepMeSignedIn = keepMeSignedIn,
            ListEntitlements = entitlementList,
            ShowAddAndRemoveProfiles = addRemoveProfiles,
            Quit = quit,
            SignOut = signOut,
            SuspendAndResume = suspend,
            NewUserOnboarding = newUserOnboarding
        };
    }
}
