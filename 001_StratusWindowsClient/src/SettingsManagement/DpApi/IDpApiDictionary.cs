using System.Collections.Generic;

namespace Stratus.WindowsClient.SettingsManagement.DpApi
{
    /// <summary>
    /// <see cref="IDictionary{TKey,TValue}"/> that can be Dp-Api encrypted.
    /// </summary>
    public interface IDpApiDictionary
    {
        /// <summary>
        /// The entries that are encrypted or decrypted as a group.
        /// </summary>
        IDictionary<string, string> Dictionary { get; set; }
    }
}
