using System;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class EvsatixUrlValidator
    {
        private const int MaxUrlLength = 2048;
        private const int MaxPayloadLength = 2048;

        public static bool IsSafeUrl(string url)
        {
            try
            {
                return IsSafeUrlBase(url);
            }
            catch
            {
                Log.Warn($"Rejected unsafe evsatix url payload");
                return false;
            }
        }

        private static bool IsSafeUrlBase(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength)
            {
                return false;
            }

            // control chars (breaks cmd/shell quoting)
            if (input.Any(char.IsControl))
            {
                return false;
            }

            // Valid URL
            if (!System.Uri.TryCreate(input, UriKind.Absolute, out Uri uri))
            {
                return false;
            }

            // Reject Evsatix SAML callback URI
            // Blocking is best-effort since SAML redirect URI is implementation-specific.
            if (uri.Scheme.Equals("evsatix", StringComparison.OrdinalIgnoreCase)
                && uri.Host.Equals("saml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Userinfo (host@host tricks)
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            // Fragment for xss, never needed for evsatix parameters
            if (!string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            // Segments are checked after decoding, so an encoded slash such as %2F counts as a
            // real slash.
            foreach (string segment in uri.Segments)
            {
                string decoded = System.Uri.UnescapeDataString(segment);

                if (decoded == "/") // skip root segment
                {
                    continue;
                }

                // only allow trailing slashes
                int slashIndex = decoded.IndexOf('/');
                // Example: "docs/" passes, while "a/b/" and "a//" fail, because the first slash
                // must also be the last and sit at the end.
                if (slashIndex >= 0 && (slashIndex != decoded.Length - 1 || decoded.LastIndexOf('/') != slashIndex))
                {
                    return false;
                }

                string trimmed = decoded.Trim('/');

                // A non-empty segment may contain only letters, digits and . _ ~ = -, up to 2048
                // characters.
                if (trimmed.Length != 0 && !SafeToken.IsMatch(trimmed))
                {
                    return false;
                }
            }

            // Reject quote and XSS characters in query
            return string.IsNullOrEmpty(uri.Query) || System.Uri.UnescapeDataString(uri.Query).IndexOfAny(new[] { '\'', '"', '\\', '<', '>' }) < 0;
        }

        /// <summary>
        /// The doubled braces are literal quantifier braces, so the pattern reads {1,2048}. The
        /// static initializer runs before the field's first use, though it is declared after
        /// IsSafeUrlBase.
        /// </summary>
        private static readonly Regex SafeToken = new($"^[A-Za-z0-9._~=-]{{1,{MaxPayloadLength}}}$", RegexOptions.Compiled);
    }
}
