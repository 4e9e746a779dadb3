using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Opens an <c>smb://host/share/path</c> URI in Windows Explorer after connecting to the
/// share root (host + first path segment), including credentials when the
/// URI userinfo supplies them.
/// </summary>
public static class SmbUri
{
    /// <summary>
    /// Maps the URI to a share connection and then opens it in Explorer; parse errors surface as
    /// FormatException before any network call.
    /// </summary>
    private const int NoError = 0;
    private const int ErrorAlreadyAssigned = 85; // ERROR_ALREADY_ASSIGNED
    private const int ResourceTypeDisk = 1;      // RESOURCETYPE_DISK

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        /// <summary>
        /// Empty local name means the connection is made without a drive letter.
        /// </summary>
        public required string lpLocalName;
        public required string lpRemoteName;
        public required string lpComment;
        public required string lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetAddConnection2W(NetResource netResource, string password, string username, int flags);

    /// <summary>
    /// Parses the URI and opens the full path in Explorer after establishing a share connection
    /// when the URI names a share.
    /// </summary>
    public static void Run(string uri)
    {
        var components = SmbUriParser.Parse(uri);

        // A host-only URI skips the connection; Explorer is opened on "\\host" directly.
        if (!string.IsNullOrEmpty(components.ShareRoot))
        {
            ConnectToShare(components.ShareRoot, components.User, components.Password);
        }

        OpenInExplorer(components.FullPath);
    }

    /// <summary>
    /// Establishes a connection to <paramref name="shareRoot"/>.
    /// <c>ERROR_ALREADY_ASSIGNED</c> (85) is treated as success.
    /// </summary>
    private static void ConnectToShare(string shareRoot, string user, string password)
    {
        var resource = new NetResource
        {
            dwType = ResourceTypeDisk,
            lpRemoteName = shareRoot,
            lpComment = string.Empty,
            lpProvider = string.Empty,
            lpLocalName = string.Empty,
        };

        // Empty credentials become null, so Windows uses the current user's logon credentials and
        // not an empty password.
        var result = WNetAddConnection2W(
            resource,
            string.IsNullOrEmpty(password) ? null : password,
            string.IsNullOrEmpty(user) ? null : user,
            0);

        // Error 85 means the share is already connected and is treated as success; any other
        // nonzero code throws with the system message.
        if (result != NoError && result != ErrorAlreadyAssigned)
        {
            var message = new Win32Exception(result).Message;
            throw new Win32Exception(result, $"WNetAddConnection2W failed with code {result}: {message}");
        }
    }

    /// <summary>
    /// Starts Explorer with the UNC path as a single argument.
    /// </summary>
    private static void OpenInExplorer(string target)
    {
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // Explorer is taken from the Windows folder, not from the search path, and the UNC path is
        // passed as a single argument without a shell, so it cannot be split.
        Process.Start(new ProcessStartInfo
        {
            FileName = explorer,
            UseShellExecute = false,
            ArgumentList = { target },
        });
    }
}
