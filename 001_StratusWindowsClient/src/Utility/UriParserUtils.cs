using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Rules shared by the link parsers (smb://, ssh://).
/// </summary>
public static class UriParserUtils
{
    /// <summary>
    /// A user name: letters, digits and '.', '_', '-', '\' (DOMAIN\user) or '@' (user@domain),
    /// not starting with '-' so that it can never be read as a command-line option.
    /// </summary>
    public static Regex UserRegex { get; } = new Regex(@"^[A-Za-z0-9._\\@][A-Za-z0-9._\-\\@]*$", RegexOptions.Compiled);
}
