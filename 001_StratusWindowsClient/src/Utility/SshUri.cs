using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Opens an <c>ssh://[user@]host[:port]</c> link with the Windows OpenSSH client in this console.
/// </summary>
public static class SshUri
{
    private const string Scheme = "ssh://";
    private const int SwShow = 5;

    /// <summary>
    /// A host name or IPv4 address not starting with '-', or an IPv6 address in brackets.
    /// </summary>
    private static readonly Regex HostRegex =
        new Regex(@"^(?:[A-Za-z0-9][A-Za-z0-9.\-]*|\[[0-9A-Fa-f:.]+\])$", RegexOptions.Compiled);

    /// <summary>
    /// Shows the console and runs ssh in it until the session ends. Throws FormatException for a
    /// malformed link and FileNotFoundException when OpenSSH is not installed.
    /// </summary>
    public static void Run(string uri, IntPtr cmdHandle)
    {
        List<string> arguments = ParseArguments(uri);
        if (!File.Exists(WindowsPaths.SshPath))
        {
            throw new FileNotFoundException("OpenSSH client is not installed", WindowsPaths.SshPath);
        }

        Application.UtilityApplication.ShowWindow(cmdHandle, SwShow);
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = WindowsPaths.SshPath,
            UseShellExecute = false,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        arguments.ForEach(startInfo.ArgumentList.Add);

        using Process process = Process.Start(startInfo);
        process?.WaitForExit();
    }

    /// <summary>
    /// Turns the link into ssh arguments: <c>-p port</c> when a port is given, then the
    /// destination <c>user@host</c> or <c>host</c>. Path, query and fragment are ignored.
    /// </summary>
    /// <exception cref="FormatException">The link is not a valid ssh link.</exception>
    public static List<string> ParseArguments(string uri)
    {
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("SSH URI must start with 'ssh://'.");
        }

        string authority = uri.Substring(Scheme.Length);
        int end = authority.IndexOfAny(new[] { '/', '?', '#' });
        if (end >= 0)
        {
            authority = authority.Substring(0, end);
        }

        string user = string.Empty;
        int at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            user = Uri.UnescapeDataString(authority.Substring(0, at));
            authority = authority.Substring(at + 1);
            if (!UriParserUtils.UserRegex.IsMatch(user))
            {
                throw new FormatException("Invalid user in SSH URI.");
            }
        }

        string host = authority;
        string port = null;
        int colon = authority.LastIndexOf(':');
        if (colon >= 0 && colon > authority.LastIndexOf(']'))
        {
            host = authority.Substring(0, colon);
            port = authority.Substring(colon + 1);
            if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int portNumber) ||
                portNumber < 1 || portNumber > 65535)
            {
                throw new FormatException("Invalid port in SSH URI.");
            }

            port = portNumber.ToString(CultureInfo.InvariantCulture);
        }

        if (!HostRegex.IsMatch(host))
        {
            throw new FormatException("Invalid host in SSH URI.");
        }

        host = host.Trim('[', ']');
        List<string> arguments = new List<string>();
        if (port != null)
        {
            arguments.Add("-p");
            arguments.Add(port);
        }

        arguments.Add(string.IsNullOrEmpty(user) ? host : $"{user}@{host}");
        return arguments;
    }
}
