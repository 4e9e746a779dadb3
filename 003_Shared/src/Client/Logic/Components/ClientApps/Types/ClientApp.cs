/*
 * Immutable description of one client app as reported by a source: its identity, site, display
 * data, status, remedies and connection details. Two derived views read the remedy list.
 * BlockedDescription collects the texts of active display-message remedies, and IsBlocked decides
 * blocking from the status together with those remedies.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public readonly struct ClientApp
{
    public ClientApp(
        string id,
        string entitlementName,
        string siteName,
        string displayName,
        ClientAppStatus status,
        ClientAppData data,
        List<ClientAppRemedy>? remedies,
        AppShortcutType? shortcutType,
        RemoteConnectionInfo remoteConnectionInfo,
        string? siteMagicIpv4 = null,
        string? siteMagicIpv6 = null,
        string? entitlementId = null)
    {
        Id = id;
        EntitlementName = entitlementName;
        SiteName = siteName;
        DisplayName = displayName;
        Type = shortcutType;
        RemoteConnection = remoteConnectionInfo;
        SiteMagicIpv4 = siteMagicIpv4;
        SiteMagicIpv6 = siteMagicIpv6;
        EntitlementId = entitlementId;

        Status = status;
        Data = data;
        
        Remedies = remedies;
    }

    public string Id { get; }
    public string EntitlementName { get; }
    public string SiteName { get; }
    public string DisplayName { get; }
    public AppShortcutType? Type { get; }
    public RemoteConnectionInfo RemoteConnection { get; }
    
    public string? SiteMagicIpv4 { get; }
    public string? SiteMagicIpv6 { get; }

    public string? EntitlementId { get; }

    /// <summary>
    /// Null only when there is no remedy list; an empty list yields an empty array.
    /// </summary>
    public string[]? BlockedDescription
    {
        get
        {
            var remedies = Remedies;
            if (remedies is null) return null;
            // Keeps active display-message remedies and drops those with a null message; the final
            // Select only tells the compiler the text is non-null.
            return remedies.Where(remedy => remedy.Active && RemedyType.GetRemedyType(remedy).IsDisplayMessage())
                .Select(displayMessage => displayMessage.Params.Message)
                .Where(displayMessage => displayMessage != null)
                .Select(displayMessage => displayMessage!)
                .ToArray();
        }
    }

    public ClientAppStatus Status { get; }
    public ClientAppData Data { get; }
    public List<ClientAppRemedy>? Remedies { get; }

    public override string ToString()
    {
        // Example: id x with status Blocked prints 'x' - Blocked, while an undefined status value
        // prints nothing after the dash.
        return "'" + Id + "' - " + System.Enum.GetName(typeof(ClientAppStatus), Status);
    }
    
    public bool IsBlocked()
    {
        if (Status == ClientAppStatus.Blocked)
        {
            return true;
        }

        // In Remedy status the app counts as blocked only while an active display-message remedy
        // without a group id remains; remedies with a group id do not block here.
        if (Status == ClientAppStatus.Remedy)
        {
            var hasUnsolved = Remedies!.Any(remedy => RemedyType.GetRemedyType(remedy).IsDisplayMessage() && 
                                                !remedy.IsOneOf() && 
                                                remedy.Active);
            if (hasUnsolved)
            {
              return true;
            }
        }

        // Any other status, or a Remedy status with only grouped, inactive or other-type remedies,
        // is not blocked.
        return false;
    }
}
