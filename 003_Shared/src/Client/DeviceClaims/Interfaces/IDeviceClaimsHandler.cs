using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Handles device claims for a session; being a token consumer, it also receives the device claims
/// tokens issued for them.
/// </summary>
public interface IDeviceClaimsHandler : IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Adds a reason claim; the suffix picks which claim receives the value.
    /// </summary>
    void AddReasonClaim(string claimSuffix, string value);

    /// <summary>
    /// Starts the device claims update in a background thread if necessary.
    /// It first checks if the list of on-demand claim definitions or the list of checksums of scripts to download is different from the current one.
    /// If that's the case, it evaluates the on-demand claims and downloads the needed files.
    /// </summary>
    /// <param name="onDemandClaims">The on-demand claims definitions provided by the controller</param>
    /// <param name="deviceScriptChecksums">The checksums of scripts needed to evaluate the on-demand claims</param>
    /// <param name="downloadFunctionAsync">The function to call to download the scripts from the controller</param>
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync);

    /// <summary>
    /// CleanUp can be called to clean all internal state, useful to force the device claims to be recalculated and files refreshed
    /// </summary>
    void CleanUp();
}
