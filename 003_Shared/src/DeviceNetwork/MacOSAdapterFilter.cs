/*
 * macOS filter that keeps only adapters whose names start with "en". Names starting with "utun"
 * count as the app's own, and since they fail the "en" test they are excluded too.
 */
using System;

namespace Shared.DeviceNetwork;

public class MacOSAdapterFilter : IAdapterFilter
{
    public bool Exclude(string adapterName)
    {
        return adapterName.StartsWith("en") == false;
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.StartsWith("utun");
    }
}
