using System;
using Shared.Client.App.Interfaces;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Settings manager that also holds the controller address and the preferred client
    /// certificate.
    /// </summary>
    public interface IConfiguratorSettingsManager : IConfiguratorManager, ISettingsManager
    {
        /// <summary>
        /// The controller URL.
        /// </summary>
        Uri ControllerUrl { get; set; }

        /// <summary>
        /// The client certificate name used for mutual TLS authenticate.
        /// </summary>
        string PreferredAuthenticationCertificateName { get; set; }
    }
}
