/*
 * Turns raw controller links into a lowercased scheme-and-authority URI and extracts the path as a
 * base64url-encoded JSON config. ValidateControllerUrl chains the steps: normalize the link,
 * require a config, and decode it into UrlConfigContract. It then requires a CA fingerprint and
 * identity provider and rejects fingerprints in the admin-controlled list. The first failure
 * throws UrlException with a display message.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Client.Logic.Provider.Contracts;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Url;

public static class UrlFormatter
{
    /// <summary>
    /// Normalize controller url to <c>https://controller.domain.com:port/</c> (strip any path components)
    /// </summary>
    /// <param name="controllerUrl">user input</param>
    public static Uri? NormalizedControllerUrl(string controllerUrl)
    {
        return NormalizedControllerUrl(controllerUrl, out _);
    }

    public static Uri? NormalizedControllerUrl(string controllerUrl, out string? urlConfig)
    {
        urlConfig = null;
        if (string.IsNullOrWhiteSpace(controllerUrl))
        {
            return null;
        }

        // All whitespace is removed, including whitespace inside the link, and trailing NUL
        // characters are trimmed.
        controllerUrl = Regex.Replace(controllerUrl, @"\r\n?|\n|\s+", "").TrimEnd('\0'); // Remove new lines and whitespaces from link

        if (controllerUrl.StartsWith("evsatix://", StringComparison.Ordinal))
        {
            controllerUrl = controllerUrl.Replace("evsatix://", "https://");
        }
        else if (!controllerUrl.StartsWith("https://", StringComparison.Ordinal))
        {
            controllerUrl = controllerUrl.Insert(0, "https://");
        }

        if (!Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
        {
            return null;
        }

        var uri = new Uri(controllerUrl.Trim());

        urlConfig = GetUrlConfig(uri);

        return new Uri(uri.GetLeftPart(UriPartial.Authority).ToLower());
    }

    /// <summary>
    /// LocalPath of an absolute https URI starts with '/', so slicing from 1 drops it, and a bare
    /// host gives "". LocalPath is unescaped, so percent-encoded characters arrive decoded.
    /// </summary>
    private static string? GetUrlConfig(Uri controllerUrl)
    {
        if (string.IsNullOrEmpty(controllerUrl.LocalPath))
        {
            return null;
        }

        return controllerUrl.LocalPath[1..];
    }

    /// <summary>
    /// Converts base64url to standard Base64 by mapping '-' and '_' back to '+' and '/' and
    /// restoring padding from length mod 4. For example, 6 characters get "==" and 7 get "=". A
    /// remainder of 1 cannot encode whole bytes and is rejected.
    /// </summary>
    private static byte[] ParseBase64Url(string base64)
    {
        base64 = base64.Replace('-', '+');
        base64 = base64.Replace('_', '/');

        switch (base64.Length % 4)
        {
            case 0:
                break;
            case 2:
                base64 += @"==";
                break;
            case 3:
                base64 += "=";
                break;
            default:
                throw new FormatException("Illegal base64url string!");
        }

        return Convert.FromBase64String(base64);
    }

    public static UrlConfigContract? ParseUrlConfig(string configJsonBase64)
    {
        // Any exception from decoding or JSON parsing is logged together with the raw input and
        // turned into null.
        try
        {
            var jsonBytes = ParseBase64Url(configJsonBase64);
            var json = Encoding.UTF8.GetString(jsonBytes);
            var urlConfig = json.ToObject<UrlConfigContract>();
            Log.Info("URL config parsed. Profile name: " + urlConfig?.ProfileName);
            return urlConfig;
        }
        catch (Exception ex)
        {
            Log.Warn($"Invalid URL config received. {ex.Message}. config: {configJsonBase64}");
        }

        return null;
    }

    /// <summary>
    /// Validate and normalizes a raw EvsaTix URL. In case of a URL with an invalid config or a profile
    /// that's controlled by an admin an exception will be thrown with a user friendly error message. otherwise
    /// the normalized url will be returned.
    /// </summary>
    /// <param name="url">The url to validate and normalize.</param>
    /// <param name="collectivesControllingProfiles">(Optional) A list of collectives controling
    /// profiles.</param>
    /// <param name="urlConfig">(Out) url configuration</param>
    public static Uri? ValidateControllerUrl(string url, IReadOnlyList<string>? collectivesControllingProfiles, [NotNull] out UrlConfigContract? urlConfig)
    {
        var normalizedControllerUrl = NormalizedControllerUrl(url, out var encodedConfig);

        if (normalizedControllerUrl == null)
        {
            throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);
        }

        if (string.IsNullOrEmpty(encodedConfig))
        {
            throw new UrlException("Received URL without config.", DisplayMessages.LoginValidationFailed);
        }

        // A null result throws below, so the NotNull out contract holds on every normal return.
        urlConfig = ParseUrlConfig(encodedConfig);

        if (urlConfig == null)
        {
            throw new UrlException("Received invalid config in the URL.", DisplayMessages.LoginValidationFailed);
        }

        if (string.IsNullOrEmpty(urlConfig.CaFingerprint) || string.IsNullOrEmpty(urlConfig.IdentityProviderName))
        {
            throw new UrlException("URL Config does not include CA Fingerprint or Identity Provider.", DisplayMessages.UnsupportedUrl);
        }

        var urlConfigCaFingerprint = urlConfig.CaFingerprint;

        // A null list means no restriction, and the fingerprint match ignores case.
        if (collectivesControllingProfiles != null && collectivesControllingProfiles.CaseInsensitiveContains(urlConfigCaFingerprint))
        {
            throw new UrlException("Profile creation for this collective is controlled by the administrator.", DisplayMessages.ProfilesControlledByAdmin);
        }

        return normalizedControllerUrl;
    }
}
