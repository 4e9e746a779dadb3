/*
 * Answers two questions about a network adapter by its name: whether to exclude it and whether it
 * is an own adapter.
 */
namespace Shared.DeviceNetwork;

public interface IAdapterFilter
{
    bool Exclude(String adapterName);
    bool IsOwnAdapter(string adapterName);
}
