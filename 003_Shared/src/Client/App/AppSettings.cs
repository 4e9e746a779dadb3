/*
 * Holds the client's runtime settings, mostly mutable flags, plus a Setup and an UpdateClientData
 * instance that are fixed for the object's lifetime.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        // Calls the native multi-user enable function once, at construction; IsMultiUser is true
        // only when it returns OK and never changes afterwards.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
        UpdateClientData = new();
    }

    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool PinCaching { get; set; }
    public ClientType ClientType { get; init; }
    public bool IsMultiUser { get; }
    public string? CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }
    public string? BrowserHost { get; set; }

    public Setup Setup { get; }
    public UpdateClientData UpdateClientData { get; }
    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}" +
               $", {nameof(ClientType)}: {ClientType}";
    }
}
