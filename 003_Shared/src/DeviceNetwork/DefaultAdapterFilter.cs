/*
 * Adapter filter that excludes no adapter and treats none as the app's own.
 */
namespace Shared.DeviceNetwork;

public class DefaultAdapterFilter : IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return false;
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return false;
    }
}
