using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Converts an <c>rdp://</c> URI into the <c>mstsc.exe</c> command-line arguments and environment
/// variables it is equivalent to. The scheme is a dialect of the RDP Protocol URI, so the same
/// <c>rdp://...</c> URI can be opened either by Microsoft's Remote Desktop Connection client or by
/// this client, which resolves the built-in <c>mstsc.exe</c> from the Windows folder.
///
/// This class performs no I/O and holds no platform dependencies: it only builds a list of strings.
/// Executing them is the caller's responsibility.
///
/// Reference: https://learn.microsoft.com/en-us/azure/virtual-desktop/uri-scheme
/// </summary>
public static class RdpUriParser
{
    private const string Scheme = "rdp://";
    private const string StringParameter = "=s:";
    private const string IntegerParameter = "=i:";

    private class MstscParameter
    {
        public ParamKind Kind { get; init; }

        /// <summary>
        /// For <see cref="ParamKind.StringAddress"/>, string builded adding the option from the URI. It's a prefix.
        /// For <see cref="ParamKind.IntValue"/>, the mstsc.exe parameter. We need to concatenate value or character
        /// For <see cref="ParamKind.IntFlag"/>, the mstsc.exe parameter
        /// </summary>
        public required string Value { get; init; }

        /// <summary>
        /// Only used for <see cref="ParamKind.IntValue"/> and <see cref="ParamKind.IntFlag"/>. The minimum value for the parameter
        /// </summary>
        public int MinValue { get; init; } = Int32.MinValue;

        /// <summary>
        /// Only used for <see cref="ParamKind.IntValue"/> and <see cref="ParamKind.IntFlag"/>. The maximum value for the parameter.
        /// </summary>
        public int MaxValue { get; init; } = Int32.MaxValue;

        /// <summary>
        /// Only used for <see cref="ParamKind.IntFlag"/>. The value from URI meaning flag is off (disabled), so we should not generate the mstsc.exe parameter
        /// </summary>
        public int FlagOffValue { get; init; }
    }
    
        /// <summary>
    /// Translation table from documented Microsoft Remote Desktop Connection URI Scheme properties
    /// to the mstsc.exe parameters they are equivalent to. Unknown and non-relevant properties (e.g. <c>authentication level</c>)
    /// are intentionally absent and skipped.
    /// </summary>
    private static readonly IDictionary<string, MstscParameter> Parameters =
        new Dictionary<string, MstscParameter>(StringComparer.Ordinal)
        {
            ["full address"] = new()
            {
                Value = "/v:",
                Kind = ParamKind.StringAddress,
                // Full address is mandatory in mstsc.exe, but we don't validate it here.
            },
            ["gatewayhostname"] = new()
            {
                Value = "/g:",
                Kind = ParamKind.StringAddress,
            },
            ["use multimon"] = new()
            {
                Value = "/multimon", // When "true," multimon is enabled.
                Kind = ParamKind.IntFlag,
                FlagOffValue = 0,
                MinValue = 0,
                MaxValue = 1,
            },
            ["screen mode id"] = new() // When set to "2", fullscreen mode is enabled.
            {
                Value = "/f",
                Kind = ParamKind.IntFlag,
                FlagOffValue = 1,
                MinValue = 1,
                MaxValue = 2,
            },
            ["prompt for credentials on client"] = new() // When "1," the RDP client will prompt for credentials to authenticate the Gateway
            {
                Value = "/prompt",
                Kind = ParamKind.IntFlag,
                FlagOffValue = 0,
                MinValue = 0,
                MaxValue = 1,
            },
            ["desktopheight"] = new() // The desired height of the initial window displayed.
            {
                Value = "/h:",
                Kind = ParamKind.IntValue,
                // The initial dimensions of the window are limited to the following ranges: Minimum: width or height is 200 (inclusive). Maximum: width or height is 2048 (inclusive).
                // Reference: https://learn.microsoft.com/en-us/azure/virtual-desktop/uri-scheme
                MinValue = 200,
                MaxValue = 2048,
            },
            ["desktopwidth"] = new() // The desired width of the initial window displayed
            {
                Value = "/w:",
                Kind = ParamKind.IntValue,
                // The initial dimensions of the window are limited to the following ranges: Minimum: width or height is 200 (inclusive). Maximum: width or height is 2048 (inclusive).
                // Reference: https://learn.microsoft.com/en-us/azure/virtual-desktop/uri-scheme
                MinValue = 200,
                MaxValue = 2048,
            }
        };

    /// <summary>
    /// Strict address (host[:port]). Generated .exe parser cannot accept whatever in form of string, so we need to make sure:
    /// characters after "/v:" can only be hostnames/IPs with optional ":port", no quotes,
    /// no spaces, no argument-splitting characters. Also note that mstsc.exe only supports ":port" if it's IPv4. Will ignore it for IPv6.
    /// Port: 1-65535 only (no leading zeros).
    /// Reference: https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/mstsc#parameters
    /// </summary>
    private static readonly Regex AddressRegex = new Regex(
                                                               @"^(?:[A-Za-z0-9][A-Za-z0-9.\-]*|\[[0-9A-Fa-f:.]+\])(?::(?:[1-9]|[1-9][0-9]{1,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5]))?$",
                                                               RegexOptions.Compiled);

    /// <summary>
    /// Converts an <c>rdp://</c> URI into the arguments and environment variables it is supposed to use to parameterize the execution
    /// of the remote desktop.
    ///
    /// Example: "rdp://full address=s:10.12.2.1&prompt for credentials on client=i:1&use multimon=i:0&screen mode id=i:2&desktopheight=i:300&desktopwidth=i:500"
    ///
    /// Reference: https://learn.microsoft.com/en-us/azure/virtual-desktop/uri-scheme
    /// </summary>
    public static List<string> Parser(string uri)
    {
        var parameters = new List<string>();

        if (string.IsNullOrEmpty(uri) || !uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("URI is not an RDP URI.");
            return parameters;
        }

        var properties = uri.Substring(Scheme.Length)
                            .TrimEnd('/')
                            .Split('&');
        foreach (var item in properties)
        {
            string decoded;
            try
            {
                // Each property is unescaped after splitting, so an encoded '&' (%26) stays inside
                // its value. Items with bad escapes are dropped quietly.
                decoded = Uri.UnescapeDataString(item);
            }
            catch (UriFormatException)
            {
                continue;
            }

            var separator = decoded.IndexOf('=');
            // Items with no name or no '=' are skipped. The name lookup is ordinal, so it is case-
            // and space-sensitive.
            if (separator <= 0)
            {
                continue;
            }

            var propertyName = decoded.Substring(0, separator);
            // Only names in the table produce arguments; anything else is ignored instead of being
            // passed to mstsc.
            if (!Parameters.TryGetValue(propertyName, out MstscParameter knownClientParameter))
            {
                continue;
            }

            var (ok, arg) = TryBuildArg(decoded, knownClientParameter);
            if (!ok || arg == null)
            {
                continue;
            }

            // The output keeps URI order, and a repeated property yields a repeated argument.
            parameters.Add(arg);
        }

        return parameters;
    }

    /// <summary>
    /// Based on our knowledge on Microsoft Remote Desktop Connection URI Scheme and mstsc, applies the required transformation in the URI argument
    /// to instruct mstsc.exe to do what we want as per URI.
    /// </summary>
    private static (bool Ok, string Arg) TryBuildArg(string item, MstscParameter parameter)
    {
        switch (parameter.Kind)
        {
            case ParamKind.StringAddress:
                return TryBuildStringAddress(item, parameter);
            case ParamKind.IntFlag:
                return TryBuildIntFlag(item, parameter);
            case ParamKind.IntValue:
                return TryBuildIntValue(item, parameter);
            default:
                return (false, null);
        }
    }

    /// <summary>
    /// Handles address options like "full address".
    /// Validates that value.
    /// </summary>
    private static (bool Ok, string Arg) TryBuildStringAddress(string item, MstscParameter parameter)
    {
        // The value must use the string type marker; "full address=i:5" is rejected.
        var sep = item.IndexOf(StringParameter, StringComparison.Ordinal);
        if (sep < 0)
        {
            return (false, null);
        }

        var value = item.Substring(sep + StringParameter.Length);
        return AddressRegex.IsMatch(value) ?  (true, parameter.Value + value) : (false, null);
    }

    /// <summary>
    /// Handles flag options like "use multimon", "screen mode id", "prompt for credentials on client".
    /// So, we need to translate it to the mstsc options /multimon, /f, /prompt.
    /// </summary>
    private static (bool Ok, string Arg) TryBuildIntFlag(string item, MstscParameter parameter)
    {
        var (ok, value) = TryGetInt(item, parameter);
        // Off, out-of-range and non-integer values all give no argument. Example: "screen mode
        // id=i:2" yields "/f"; "=i:1" yields nothing.
        return ok && value != parameter.FlagOffValue ? (true, parameter.Value) : (false, null);
    }

    /// <summary>
    /// Attributes options: don't need transformation
    /// </summary>
    private static (bool Ok, string Arg) TryBuildIntValue(string item, MstscParameter parameter)
    {
        var (ok, value) = TryGetInt(item, parameter);
        // Example: "desktopwidth=i:500" yields "/w:500"; 199 or 2049 is dropped.
        return ok ? (true, parameter.Value + value.ToString(CultureInfo.InvariantCulture)) : (false, null);
    }
    
    /// <summary>
    /// Validates that integer is present in the URI, it's integer and satisfies the
    /// min and max window values informed in the metadata for the mstsc.exe argument.
    /// </summary>
    private static (bool Ok, int Value) TryGetInt(string item, MstscParameter parameter)
    {
        var sep = item.IndexOf(IntegerParameter, StringComparison.Ordinal);
        if (sep < 0)
        {
            return (false, 0);
        }

        var value = item.Substring(sep + IntegerParameter.Length);
        // NumberStyles.None rejects signs, whitespace and separators, so only plain digits parse.
        // Overflowing input fails TryParse and is dropped.
        return (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var v) &&
                v >= parameter.MinValue &&
                v <= parameter.MaxValue, v);
    }

    /// <summary>
    /// Used to know how the argument should be generated.
    /// </summary>
    private enum ParamKind
    {
        StringAddress, // "/v:10.12.2.1"
        IntFlag,       // "/multimon", "/f",  "/prompt"
        IntValue,      // "/w:500", "/h:300"
    }
}
