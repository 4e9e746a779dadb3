using System.Net.NetworkInformation;

namespace Shared.DeviceNetwork
{
    /// <summary>
    /// Default NetworkInformationProvider
    /// </summary>
    public class DefaultNetworkInformationProvider : INetworkInformationProvider
    {
        private IAdapterFilter adapterFilter;

        /// <summary>
        /// Default Constructor
        /// <param name="adapterFilter">Default Adapter Filter</param>
        /// </summary>
        public DefaultNetworkInformationProvider(IAdapterFilter adapterFilter)
        {
            this.adapterFilter = adapterFilter;
        }

        /// <summary>
        /// Returns a filtered list of network interfaces.
        /// </summary>
        /// <returns>
        /// The interfaces will be filtered eg virtual adapters will be removed, using the adapter filter configuration.
        /// </returns>
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // The description is lowercased before the filter sees it, so filter rules must be
            // written in lowercase to match.
            return networkInterfaces.Where(adapter => !adapterFilter.Exclude(adapter.Description.ToLower()));
        }

        /// <summary>
        /// Returns a list of DNS suffix strings from the non filtered network interfaces
        /// </summary>
        /// <returns>
        /// eg a set of enumerable strings
        /// </returns>
        public IEnumerable<string> GetDnsSuffixes()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // This uses IsOwnAdapter rather than Exclude, so these suffixes come from a different
            // set of adapters than GetFilteredNetworkInterfaces returns.
            List<NetworkInterface> nics = networkInterfaces.
                Where(adapter => !adapterFilter.IsOwnAdapter(adapter.Description.ToLower())).
                ToList();

            Debug.Log.Debug($"Found {nics.Count} adapters.");
            // Only adapters that are Up or report Unknown status are kept, and loopback is
            // dropped; an adapter may report Unknown even while it works.
            foreach (NetworkInterface nic in nics.Where(adapt => {
                switch (adapt.OperationalStatus) {
                    case OperationalStatus.Up:
                    case OperationalStatus.Unknown:
                        break;
                    default:
                        return false;
                }
                return adapt.NetworkInterfaceType != NetworkInterfaceType.Loopback;
            }))
            {
                IPInterfaceProperties ipProperties = nic.GetIPProperties();
                Debug.Log.Debug($"{nic.Name}: {ipProperties.DnsSuffix}");
                // An adapter with no suffix yields an empty string, and duplicates are not
                // removed. The method is lazy, so nothing is read until the caller enumerates it,
                // and each enumeration queries the adapters again.
                yield return ipProperties.DnsSuffix;
            }
        }
    }
}
