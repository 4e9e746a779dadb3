/*
 * Implements IOnDemandClaimProvider with fixed answers and no file, registry, process or service
 * access. Each method ignores its argument and reports absent, stopped or empty, with
 * DateTime.MinValue for dates and empty strings for hashes, versions and registry values.
 */
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public class NullOnDemandClaimProvider : IOnDemandClaimProvider
{
    public DateTime FileCreated(string filePath)
    {
        return DateTime.MinValue;
    }

    public bool FileExists(string filePath)
    {
        return false;
    }

    public string FileSHA512(string filePath)
    {
        return string.Empty;
    }

    /// <summary>
    /// Size is -1, a value no real file length takes, unlike the 0 of an empty file.
    /// </summary>
    public long FileSize(string filePath)
    {
        return -1;
    }

    public DateTime FileUpdated(string filePath)
    {
        return DateTime.MinValue;
    }

    public string FileVersion(string filePath)
    {
        return string.Empty;
    }

    public Task<ComparableList> ProcessListAsync()
    {
        return Task.FromResult(new ComparableList(new List<string>()));
    }

    public Task<bool> ProcessRunningAsync(string processName)
    {
        return Task.FromResult(false);
    }

    public bool RegExists(string path)
    {
        return false;
    }

    public string RegQuery(string path)
    {
        return string.Empty;
    }

    public ComparableList ServiceList()
    {
        return new ComparableList();
    }

    public bool ServiceRunning(string serviceName)
    {
        return false;
    }
}
