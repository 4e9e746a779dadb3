// Stand-in for WmiLight.WmiConnection of the WmiLight NuGet package (not served here): the members
// the Windows client calls, handing the work on to System.Management.
using System.Management;

namespace WmiLight;

/// <summary>
/// A connection to one WMI namespace of the local machine (root\cimv2 unless another is named).
/// </summary>
public sealed class WmiConnection : IDisposable
{
    private readonly ManagementScope _scope;

    public WmiConnection() : this(@"root\cimv2")
    {
    }

    public WmiConnection(string path)
    {
        _scope = new ManagementScope(path.StartsWith(@"\\", StringComparison.Ordinal) ? path : @"\\.\" + path);
        _scope.Connect();
    }

    /// <summary>
    /// Runs a WQL query; the objects are read as the result is enumerated.
    /// </summary>
    public IEnumerable<WmiObject> CreateQuery(string query)
    {
        using ManagementObjectSearcher searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query));
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementBaseObject result in results)
        {
            yield return new WmiObject(result);
        }
    }

    public void Dispose()
    {
    }
}
