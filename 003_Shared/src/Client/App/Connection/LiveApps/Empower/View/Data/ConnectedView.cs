/*
 * Builds the connected-screen data contract from ModelData. Sites are projected and sorted, user
 * actions are converted (only the prioritized ones when any exist), and app shortcuts are
 * projected and then collapsed to one per Id. Shortcut projection looks up a list of
 * entitlement-to-primary-site pairs gathered from all site entitlements, and RemoveDuplicates
 * later uses the result to choose among shortcuts that share an Id. Converting an action clears
 * its ShowFullscreen flag, so reading it has a side effect. Setup data comes from
 * EmpowerOutgoingContractLogic, using the Setup given at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class ConnectedView
{
    private readonly Setup _setup;

    public ConnectedView(Setup setup)
    {
        _setup = setup;
    }

    /// <summary>
    /// Copies the common IUserAction fields, then adds subtype fields through separate type checks.
    /// The checks are independent ifs rather than else-ifs, so an object matching several types
    /// gets every field that applies.
    /// </summary>
    private UserActionDataContract CreateContract(IUserAction action)
    {
        UserActionDataContract userActionDataContract = new UserActionDataContract
        {
            Type = action.Type,
            Message = action.Message,
            Source = action.Source,
            Error = GetExternalError(action),
            Id = action.Id,
            Processing = action.Processing,
            Dismissable = action.Dismissable,
            Success = action.ShowSuccessfulCheck,
            Initializing = action.Initializing,
            Show = action.ShowFullscreen,
            NotSupported = action.NotSupported,
            GroupIds = action.GroupIds,
        };
        // Reset after being copied into Show, so a fullscreen request appears in one built
        // contract only, until something sets the flag again.
        action.ShowFullscreen = false;
        if (action is RenewSamlTokenAction samlAction)
        {
            userActionDataContract.ProviderName = samlAction.Name;
        }

        if (action is RenewOidcTokenAction oidcAction)
        {
            userActionDataContract.ProviderName = oidcAction.Name;
        }

        if (action is EnterPasswordExternalAction passwordAction)
        {
            userActionDataContract.ProviderName = passwordAction.Name;
        }

        if (action is OtpAction otpAction)
        {
            userActionDataContract.NotSupported = otpAction.NotSupported;
            userActionDataContract.IsRenewal = otpAction.IsRenewal;
            // Barcode, secret, URL and input type are sent only for OTP that is neither FIDO2 nor
            // push. InputType defaults to "Masked" when it is null or empty.
            if (!otpAction.IsFido2 && !otpAction.IsPush)
            {
                userActionDataContract.Barcode = otpAction.Barcode;
                userActionDataContract.Secret = otpAction.Secret;
                userActionDataContract.OtpUrl = otpAction.OtpUrl;
                userActionDataContract.InputType = (string.IsNullOrEmpty(otpAction.InputType) ? "Masked" : otpAction.InputType);
            }
        }

        if (action is PasswordExpirationAction passwordExpirationAction)
        {
            // Days left are rounded up and clamped at zero: a timestamp 2.1 days ahead gives "3",
            // and one 1.5 days past gives "0". The invariant culture keeps the number format
            // fixed. If parsing fails, ExpirationDays stays unset and only an error is logged.
            if (DateTime.TryParse(passwordExpirationAction.ExpirationTimestamp, null, DateTimeStyles.RoundtripKind, out var result))
            {
                double value = Math.Ceiling((result - DateTime.Now).TotalDays);
                userActionDataContract.ExpirationDays = Math.Max(value, 0.0).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                Debug.Log.Error("Could not parse datetime: " + passwordExpirationAction.ExpirationTimestamp);
            }
        }

        return userActionDataContract;
    }

    /// <summary>
    /// Prioritized actions win. If at least one action is Prioritized, only those are converted;
    /// otherwise every action is. An empty input gives an empty list. Only the converted actions
    /// have their ShowFullscreen cleared.
    /// </summary>
    private List<UserActionDataContract> GetUserActionContracts(IReadOnlyCollection<IUserAction> userActions)
    {
        List<UserActionDataContract> list = (from action in userActions
                                             where action.Prioritized
                                             select action).Select(CreateContract).ToList();
        if (list.Count <= 0)
        {
            return userActions.Select(CreateContract).ToList();
        }

        return list;
    }

    public ConnectedDataContract GetContract(ModelData model)
    {
        // Null when model.Sites is null. Ordering by a bool puts disconnected sites (false) before
        // connected ones, and then sorts by name ignoring case.
        List<SitesDataContract>? sites = model.Sites?.Select((Site site) => new SitesDataContract
        {
            Name = site.Name,
            Connected = site.Connected,
            Description = site.Description,
            Gateway = site.Gateway,
            TrafficMode = site.TrafficMode,
            EntitlementCount = site.EntitlementCount
        }).OrderBy((SitesDataContract x) => x.Connected).ThenBy((SitesDataContract x) => x.Name, StringComparer.InvariantCultureIgnoreCase)
            .ToList();

        // Flattens every regular and brokered entitlement into (Name, PrimarySite) pairs and skips
        // those without a primary site. The list is built once and searched for each shortcut.
        var fallbackEntitlements = model.SiteEntitlements.SelectMany<Shared.Client.Tokens.SiteEntitlements, (string Name, string PrimarySite)>(
            x => x.Entitlements.Where(e => !string.IsNullOrEmpty(e.PrimarySite))
                .Select(e => (e.Name, e.PrimarySite))
                .Concat(x.BrokeredEntitlements.Where(e => !string.IsNullOrEmpty(e.PrimarySite))
                .Select(e => (e.Name, e.PrimarySite)))
        ).ToList();

        List<UserActionDataContract> userActions = GetUserActionContracts(model.UserActions);
        // Null when model.AppShortcuts is null. Each shortcut is projected, grouped by Id and
        // reduced to one contract per Id.
        List<AppShortcutContract>? appShortcuts = model.AppShortcuts?.Select(
            shortcut =>
            {
                // A remote connection that fails IsValid is dropped with a warning, so the
                // shortcut gets neither RemoteConnectionInfo nor a derived Uri.
                Shared.Client.App.Connection.LiveApps.Empower.Types.RemoteConnectionInfo? usable = null;
                var remoteConnection = shortcut.RemoteConnection;
                if (remoteConnection != null)
                {
                    if (remoteConnection.IsValid())
                    {
                        usable = remoteConnection;
                    }
                    else
                    {
                        Shared.Debug.Log.Warn($"Dropping remote connection for '{shortcut.Id}': invalid port {remoteConnection.Port}");
                    }
                }
                return new AppShortcutContract
                {
                    Id = shortcut.Id,
                    Name = shortcut.Name,
                    Type = shortcut.Type ?? default,
                    GroupName = shortcut.GroupName,
                    Description = shortcut.Description,
                    BlockedDescription = shortcut.BlockedDescription,
                    SiteName = shortcut.SiteName,
                    EntitlementName = shortcut.EntitlementName,
                    Uri = shortcut.Uri ?? ((shortcut.Type is AppShortcutType.Ssh or AppShortcutType.Rdp) && usable is not null
                        ? $"{shortcut.Type.ToString()!.ToLowerInvariant()}://{usable.Host}:{usable.Port}"
                        : null),
                    SiteMagicIpv4 = shortcut.SiteMagicIpv4,
                    SiteMagicIpv6 = shortcut.SiteMagicIpv6,
                    EntitlementId = shortcut.EntitlementId,
                    ColorCode = shortcut.IconColor,
                    IsAvailable = shortcut.IsAvailable,
                    IsConnecting = !shortcut.IsConnected,
                    PrimarySiteName = fallbackEntitlements.FirstOrDefault(e =>
                        e.Name == shortcut.EntitlementName && e.PrimarySite != shortcut.SiteName).PrimarySite,

                    Remedies = shortcut.Remedies.Select(remedy => new AppShortcutRemedyContract
                    {
                        Name = remedy.Params.Properties.DisplayName,
                        Type = remedy.Type,
                        Active = remedy.Active,
                        GroupId = remedy.GroupId
                    }).ToList(),
                    RemoteConnectionInfo = usable == null ? null : new RemoteConnectionInfoContract
                    {
                        Host = usable.Host,
                        Port = usable.Port,
                        RequireLoginCredentials = usable.RequireLoginCredentials,
                        SessionRecording = usable.SessionRecording,
                        DisclosureMessage = usable.DisclosureMessage
                    }
                };
            }).GroupBy((AppShortcutContract x) => x.Id).Select(RemoveDuplicates).ToList();

        return new ConnectedDataContract
        {
            Sites = sites,
            UserActions = userActions,
            AppShortcuts = appShortcuts,
            Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup, model)
        };
    }

    /// <summary>
    /// Picks one shortcut per Id: the only one; else the only connected one; else the only one on
    /// the site its duplicates name as primary; else the first.
    /// </summary>
    private static AppShortcutContract RemoveDuplicates(IGrouping<string, AppShortcutContract> appShortcuts)
    {
        AppShortcutContract? appShortcutContract = GetIfSingle(appShortcuts.Select((AppShortcutContract x) => x));

        // Each stage must match exactly one shortcut, or it falls through to the next stage. In
        // the third stage, a shortcut qualifies when another in the group names its SiteName as
        // PrimarySiteName. For example, with copies on sites A and B, where B's copy lists A as
        // primary, the copy on A is picked. GroupBy never yields an empty group, so First has an
        // item.
        appShortcutContract ??= GetIfSingle(appShortcuts.Where((AppShortcutContract x) => !x.IsConnecting)) ?? GetIfSingle(appShortcuts.Where((AppShortcutContract x) => x.SiteName != null && appShortcuts.Any((AppShortcutContract y) => y.PrimarySiteName == x.SiteName))) ?? appShortcuts.First();

        return appShortcutContract;
    }

    /// <summary>
    /// Materializes the sequence once so that the count and the returned item come from the same
    /// items. Returns null for zero items or for several.
    /// </summary>
    private static AppShortcutContract? GetIfSingle(IEnumerable<AppShortcutContract> appShortcuts)
    {
        List<AppShortcutContract> list = appShortcuts.ToList();
        if (list.Count != 1)
        {
            return null;
        }

        return list.First();
    }

    /// <summary>
    /// Null when the action has no ErrorMessage, so the contract's Error stays null.
    /// </summary>
    private static ErrorContract? GetExternalError(IUserAction loginAction)
    {
        if (loginAction.ErrorMessage == null)
        {
            return null;
        }

        return new ErrorContract
        {
            Code = loginAction.ErrorMessage.Code,
            Message = loginAction.ErrorMessage.Message
        };
    }
}
