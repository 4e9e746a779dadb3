using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

public sealed record SmbUriComponents(
    string ShareRoot,
    string FullPath,
    string User,
    string Password
);

/// <summary>
/// Parses an <c>smb://host/share/path</c> URI into a UNC share root, a full UNC path, and
/// optional credentials — with no network I/O and no Windows-specific dependencies.
/// </summary>
public static class SmbUriParser
{
    private const string Scheme = "smb://";

    /// <summary>
    /// A host is letters, digits, dots and hyphens; "." and ".." alone are rejected.
    /// </summary>
    private static readonly Regex HostRegex =
        new Regex(@"^(?!\.{1,2}$)[A-Za-z0-9.\-]+$", RegexOptions.Compiled);

    private static readonly Regex UserRegex = UriParserUtils.UserRegex;

    // Characters reserved on Windows path segments; ':' also guards against drive-letter semantics.
    private static readonly char[] PathReservedChars = { '\\', ':', '?', '*', '<', '>', '|', '"' };

    /// <summary>
    /// Parses <paramref name="uri"/> as an SMB URI and returns the components required to
    /// connect to the share root and navigate to the full path.
    /// </summary>
    /// <exception cref="FormatException">The URI is malformed.</exception>
    public static SmbUriComponents Parse(string uri)
    {
        if (string.IsNullOrEmpty(uri))
        {
            throw new FormatException("SMB URI is null or empty.");
        }

        if (!uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("SMB URI must start with 'smb://'.");
        }

        var rest = uri.Substring(Scheme.Length);

        if (string.IsNullOrEmpty(rest))
        {
            throw new FormatException("SMB URI has no authority component.");
        }

        string authority;
        string path = string.Empty;

        var slash = rest.IndexOf('/');
        if (slash >= 0)
        {
            authority = rest.Substring(0, slash);
            // Everything after the first slash is the path; a '/' in userinfo would therefore
            // split the authority there.
            path = Decode(rest.Substring(slash + 1));
        }
        else
        {
            authority = rest;
        }

        // Apply percent-encoding decoding consistently on the entire URI.
        var user = string.Empty;
        var password = string.Empty;
        string hostPart;

        // The last '@' divides userinfo from host, so a password may contain '@'. Split happens
        // before decoding, so an encoded '@' or ':' stays in its field.
        var at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            var userInfo = authority.Substring(0, at);
            hostPart = authority.Substring(at + 1);

            // The first ':' separates user from password; later colons belong to the password.
            var colon = userInfo.IndexOf(':');
            if (colon >= 0)
            {
                user = Decode(userInfo.Substring(0, colon));
                password = Decode(userInfo.Substring(colon + 1));
            }
            else
            {
                user = Decode(userInfo);
            }
        }
        else
        {
            hostPart = authority;
        }

        var host = Decode(hostPart);

        // Checks run on decoded values, so an encoded control character such as %0A is also
        // rejected.
        RejectControlChars(host, "host");
        RejectControlChars(user, "user");
        RejectControlChars(password, "password");
        RejectControlChars(path, "path");

        if (!HostRegex.IsMatch(host))
        {
            throw new FormatException("Invalid host in SMB URI.");
        }

        // An explicit '@' separator with an empty username is malformed: SMB requires a truthy
        // user for credential support. Reject before user-regex validation so this surfaces as a
        // distinct error rather than a generic "Invalid user" message.
        if (at >= 0 && string.IsNullOrEmpty(user))
        {
            throw new FormatException("SMB URI has an empty username in its userinfo.");
        }

        if (!string.IsNullOrEmpty(user) && !UserRegex.IsMatch(user))
        {
            throw new FormatException("Invalid user in SMB URI.");
        }

        var shareRoot = string.Empty;
        var fullPath = @"\\" + host;

        if (!string.IsNullOrEmpty(path))
        {
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Dot segments and Windows-reserved characters are refused, so the path cannot climb
            // above the share or switch to a drive.
            if (segments.Any(segment =>
                    segment == "." || segment == ".." || segment.IndexOfAny(PathReservedChars) >= 0))
            {
                throw new FormatException("Invalid path segment in SMB URI.");
            }

            if (segments.Length > 0)
            {
                shareRoot = @"\\" + host + @"\" + segments[0];
                fullPath = @"\\" + host + @"\" + string.Join(@"\", segments);
            }
        }

        // Credentials are only used to connect to a share, so a host-only URI carrying them is
        // rejected and not silently ignored.
        if (string.IsNullOrEmpty(shareRoot) && (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password)))
        {
            throw new FormatException("SMB URI with credentials must specify a share.");
        }

        return new SmbUriComponents(shareRoot, fullPath, user, password);
    }

    private static string Decode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException e)
        {
            throw new FormatException("Invalid percent-encoding in SMB URI.", e);
        }
    }

    private static void RejectControlChars(string value, string fieldName)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Only characters below 0x20 are refused; DEL (0x7F) passes.
        if (value.Any(c => c < 0x20))
        {
            throw new FormatException($"Invalid character in {fieldName} of SMB URI.");
        }
    }
}
