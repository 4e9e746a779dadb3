/*
 * Windows filter that excludes an adapter whose name contains any listed fragment or the
 * own-adapter marker; that same marker alone identifies the app's own adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.DeviceNetwork;

public class WindowsAdapterFilter : IAdapterFilter
{
    /// <summary>
    /// Fragments are matched with string.Contains, which is ordinal and case-sensitive, so each
    /// lowercase entry matches only that casing inside a name.
    /// </summary>
    static private readonly List<string> ExclusionList =
    [
        "tap adapter",
        "wintun",
        "teredo",
        "umbrella",
        "wi-fi direct",
        "hyper-v virtual",
        "microsoft ip-https",
        "virtual adapter",
        "virtual ethernet adapter",
        "virtualbox",
        "tap-windows adapter",
        "anyconnect",
        "virtual miniport adapter",
        "vpn adapter",
        "zscaler",
        "loopback",
    ];

    public bool Exclude(string adapterName)
    {
        return ExclusionList.Any(adapterName.Contains) ||
               IsOwnAdapter(adapterName);
    }

    public bool IsOwnAdapter(string adapterName)
    {
        return adapterName.Contains("evsatix");
    }
}
