using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Resolves claim inputs against the local machine. Paths may start with "~/" or hold %NAME%
/// tokens. Service and registry queries default to "not found" unless a subclass overrides them.
/// </summary>
public class DefaultOnDemandClaimProvider(): IOnDemandClaimProvider
{
    private static string ResolveEnvironmentVariable(Match match)
    {
        return Environment.ExpandEnvironmentVariables(match.Value);
    }

    private string ResolvePath(string path)
    {
        // Only the tilde is replaced and the slash is kept. For example, "~/a.txt" becomes the
        // user profile path followed by "/a.txt".
        if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
        }

        // Token names may hold letters, digits, underscore and space only. Unknown variables are
        // left as written by ExpandEnvironmentVariables.
        var regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
        return regex.Replace(path, ResolveEnvironmentVariable);
    }

    private FileInfo ResolvedFileInfo(string filePath)
    {
        return new FileInfo(ResolvePath(filePath));
    }

    public long FileSize(string filePath) // needed for claim on-demand
    {
        var fileInfo = ResolvedFileInfo(filePath);
        if (fileInfo.Exists)
        {
            return fileInfo.Length;
        }

        // -1 marks a missing file, so it stays distinct from an existing 0-byte file.
        return -1;
    }

    public bool FileExists(string filePath) // needed for claim on-demand
    {
        return ResolvedFileInfo(filePath).Exists;
    }

    public DateTime FileCreated(string filePath) // needed for claim on-demand
    {
        // A missing file yields FileInfo's placeholder time rather than an exception. The same
        // applies to FileUpdated.
        return ResolvedFileInfo(filePath).CreationTimeUtc;
    }

    public DateTime FileUpdated(string filePath) // needed for claim on-demand
    {
        return ResolvedFileInfo(filePath).LastWriteTimeUtc;
    }

    public string FileVersion(string filePath) // needed for claim on-demand
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));

        // Create a Version object from the file version string
        var fileVersion = new Version(versionInfo.FileMajorPart,
            versionInfo.FileMinorPart,
            versionInfo.FileBuildPart,
            versionInfo.FilePrivatePart);

        return fileVersion.ToString();
    }

    public string? FileSHA512(string filePath) // needed for claim on-demand
    {
        if (!FileExists(filePath))
        {
            return null;
        }

        using var sha = SHA512.Create();
        using var stream = File.OpenRead(ResolvePath(filePath));
        // The result is 128 lower-case hex characters with no dashes.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
    }

    public virtual async Task<bool> ProcessRunningAsync(string processName) // needed for claim on-demand
    {
        // Process names carry no file extension, so callers must pass the bare name.
        return (await ProcessListAsync().ConfigureAwait(false)).Contains((processName));
    }

    // needed for claim on-demand
    public virtual Task<ComparableList> ProcessListAsync()
    {
        // no INotifyCollectionChanged implement in order to keep diff claim small. No partial diff updates should occur.
        var result = new ComparableList(
            (
                from p in Process.GetProcesses()
                let name = GetProcessNameSafe(p)
                where name is not null
                select name
            ).ToList());

        return Task.FromResult(result);

        // Processes whose name cannot be read are dropped from the list instead of failing the
        // whole call.
        static string? GetProcessNameSafe(Process p) // name can throw if process has exited
        {
            try
            {
                return p.ProcessName;
            }
            catch
            {                
                return null;
            }
        }
    }

    // needed for claim on-demand
    public virtual bool ServiceRunning(string serviceName) // Windows-based; override in concrete services
    {
        return false;
    }

    // needed for claim on-demand
    public virtual ComparableList ServiceList() // Windows-based; override in concrete services
    {
        return new ComparableList([]);
    }

    public virtual bool RegExists(string path) => false;

    public virtual string? RegQuery(string path) => null;
}
