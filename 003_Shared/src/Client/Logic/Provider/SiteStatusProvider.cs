/*
 * Turns token, certificate and source-IP updates into a SiteConfig that it publishes through
 * OnSiteConfigUpdated, and tracks the site statuses reported back. Provider events trigger
 * UpdateSiteConfig, which adds site definitions only when no prerequisite is unmet: tokens
 * unexpired, no pending VPN certificate, not suspended. Each assignment to Sites compares old and
 * new states per site, logs transitions, can raise OnVpndDisconnected, and can request a
 * certificate renewal from the certificate provider. All shared state is guarded by _internalLock,
 * and GetSitesOnChange lets a poller pick up each new Sites value once.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Provider;

public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    /// <summary>
    /// These pass-through properties read the current authorization data, giving false or null when
    /// none has arrived.
    /// </summary>
    public bool TamperProofing => _tokenProvider.AuthorizationData?.TamperProofing ?? false;
    public string? ProxyAutoConfigUrl => _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl;
    public bool ProxyAutoConfigPersist =>
        _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false;

    private readonly ICertificateProvider _certificateProvider;
    private readonly ControllerUrl _controllerUrl;
    private readonly ITokenProvider _tokenProvider;
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    /// <summary>
    /// Handed out and reset by PopDisconnectedSites.
    /// </summary>
    private List<DisconnectedGateway> _disconnectedSites = [];
    private readonly object _internalLock = new();
    /// <summary>
    /// Copied into SiteConfig.Background on every rebuild.
    /// </summary>
    private readonly bool _isAlwaysOnHeadlessClient;
    private bool _suspended;
    private bool _waitingForVpnCertificate;
    /// <summary>
    /// Last prerequisite reason that was logged, kept so ReportPrerequisites logs only when the
    /// reason changes; null means all were fulfilled.
    /// </summary>
    private string? _unfulfilledPrerequisite;

    public event SiteConfigUpdated OnSiteConfigUpdated;
    public event VpndDisconnectedDelegate OnVpndDisconnected;

    public bool Suspended
    {
        get => _suspended;
        // Assigning goes through the Sites setter with a fresh Sites, so transition logging runs
        // and the changed flag is set for GetSitesOnChange.
        set
        {
            _suspended = value;
            Sites = new Sites();
        }
    }

    private SiteConfig _siteConfig;

    public SiteStatusProvider(ControllerUrl controllerUrl, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, OverrideSrcIpProvider overrideSrcIpProvider, bool isAlwaysOnHeadlessClient)
    {
        _controllerUrl = controllerUrl;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _isAlwaysOnHeadlessClient = isAlwaysOnHeadlessClient;

        // Every subscription here is removed in Dispose; all of them lead to a full SiteConfig
        // rebuild except the CA update, which only blocks site deployment.
        _tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
        _tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfigAsync;
        _overrideSrcIpProvider.OnOverrideSrcUpdated += UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated += HandleOnVpnCertificateUpdated;
        _certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
    }

    /// <summary>
    /// Raising this flag makes GetUnfulfilledPrerequisite report "waiting for VPN certificate", so
    /// rebuilds publish no site definitions until HandleOnVpnCertificateUpdated clears it.
    /// </summary>
    private void HandleOnCaCertificateUpdated()
    {
        Log.Info("CA certificate updated. Waiting for a new VPN certificate before deploying sites.");
        lock (_internalLock)
        {
            _waitingForVpnCertificate = true;
        }
    }

    private void HandleOnVpnCertificateUpdated()
    {
        lock (_internalLock)
        {
            if (_waitingForVpnCertificate)
            {
                Log.Info("VPN certificate assigned. No longer waiting for a VPN certificate.");
                _waitingForVpnCertificate = false;
            }
        }
        // Runs after the flag is cleared so the rebuild sees the prerequisite as met and includes
        // the sites again.
        UpdateSiteConfig();
    }

    public void Dispose()
    {
        lock (_internalLock)
        {
            _tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
            _tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfigAsync;
            _overrideSrcIpProvider.OnOverrideSrcUpdated -= UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated -= HandleOnVpnCertificateUpdated;
            _certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
        }
    }

    public SiteConfig SiteConfig
    {
        get => _siteConfig;
        // Each assignment raises OnSiteConfigUpdated, even when the new config equals the old one.
        private set
        {
            _siteConfig = value;
            NotifyOnSiteConfigUpdated(value);
        }
    }

    /// <summary>
    /// Returns true when Sites was assigned since the last call, or when it is null, and clears the
    /// flag; e.g. after one assignment the first call returns true and the next returns false.
    /// </summary>
    public bool GetSitesOnChange(out Sites? sites)
    {
        sites = null;
        lock (_internalLock)
        {
            sites = SitesProp;
            if (!_sitesChanged && SitesProp != null)
            {
                return false;
            }
            _sitesChanged = false;
            return true;
        }
    }

    private Sites? _sitesProp = new();
    private bool _sitesChanged;
    private Sites? SitesProp
    {
        get => _sitesProp;
        // Any assignment marks a change, even if the same object is assigned again.
        set
        {
            lock (_internalLock)
            {
                _sitesProp = value;
                _sitesChanged = true;
            }
        }
    }

    public Sites? Sites
    {
        get
        {
            lock (_internalLock)
            {
                return SitesProp;
            }
        }
        set
        {
            lock (_internalLock)
            {
                // Walks the current statuses and compares each with the incoming value; sites
                // absent from a non-null incoming collection are skipped, while a null incoming
                // value makes every site compare against null.
                foreach (var (name, siteStatus) in SitesProp?.Statuses ?? [])
                {
                    if (value != null)
                    {
                        if (value.Statuses?.ContainsKey(name) == false)
                        {
                            continue;
                        }
                    }

                    var siteStatusLocal = value?.Statuses?[name];
                    if (siteStatus.SiteState != siteStatusLocal?.SiteState)
                    {
                        var siteStatusMessage = string.IsNullOrEmpty(siteStatusLocal?.Error) ? "" :
                            $"Error '{siteStatusLocal.Error}'.";

                        switch (siteStatus.SiteState)
                        {
                            // A site going from Up or Connected to Down counts as a VPN failure;
                            // the continue statements move on to the next site in the foreach, not
                            // just out of the switch.
                            case SiteState.Up when siteStatusLocal is { SiteState: SiteState.Down }:
                            case SiteState.Connected when siteStatusLocal is { SiteState: SiteState.Down }:
                            case SiteState.Disconnected when siteStatusLocal is { SiteState: SiteState.Down } && siteStatus.Error == "Suspended" && siteStatusMessage != "Suspended":
                            {
                                Log.Info(name.CreateCallerLog($"VPN failure with status '{siteStatusLocal!.SiteState}' on site '{name}'. {siteStatusMessage}"));

                                var onVpndDisconnected = OnVpndDisconnected;
                                if (onVpndDisconnected == null)
                                {
                                    continue;
                                }

                                onVpndDisconnected(name);
                                continue;
                            }
                            case SiteState.Disconnected:
                            {
                                // Leaving Disconnected for any state other than Down is logged as
                                // a connection.
                                if (siteStatusLocal is not { SiteState: SiteState.Down })
                                {
                                    Log.Info(name.CreateCallerLog($"VPN connected on site '{name}'. {siteStatusMessage}"));
                                }
                                break;
                            }
                        }
                    }
                }

                SitesProp = value;
                // While a prerequisite is unmet, the new statuses are stored but no certificate
                // renewal is requested and no errors are parsed.
                if (!ArePrerequisitesFulfilled())
                {
                    return;
                }

                if (SitesProp?.Statuses?.Count(status => NeedsVpnCertificateRenewal(status.Value)) is > 0)
                {
                    Log.Info($"{SitesProp?.Statuses?.Count(status => NeedsVpnCertificateRenewal(status.Value))} sites require VPN certificate renewal.");
                    // The threshold uses integer division: with 5 sites, 5 / 2 = 2, so 2 sites
                    // with a bad client certificate already trigger a VPN certificate renewal; it
                    // is skipped while a CA certificate change is pending.
                    if (SitesProp?.Statuses?.Count(status => NeedsVpnCertificateRenewal(status.Value))
                        >= SitesProp?.Statuses?.Count / 2
                        && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
                    {
                        Log.Info("VPN certificate is not compatible with more than half of the sites. Will renew the VPN certificate.");
                        Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
                        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                    }
                }

                // Checked after the client-certificate rule, so a bad CA certificate on any site
                // overrides a VpnCert request made in the same assignment.
                if (SitesProp?.Statuses?.Any(status => status.Value.VpnErrorCode.IsBadCACertificate()) == true)
                {
                    Log.Info("VPN driver rejected the gateway certificate. Will check for the next CA certificate.");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }

                if (SitesProp?.Statuses?.All(status => status.Value.SiteState == SiteState.Up) == true)
                {
                    Log.Info("Connected and logged into all sites.");
                }

                ParseSiteErrors(SitesProp?.Statuses?.Values);
            }
        }
    }

    /// <summary>
    /// Logs once per distinct error code, so many sites with the same integrity failure produce one
    /// line.
    /// </summary>
    private void ParseSiteErrors(IEnumerable<SiteStatus>? siteStatuses)
    {
        if (siteStatuses == null)
        {
            return;
        }

        foreach (var vpnErrorCode in siteStatuses.Select(status => status.VpnErrorCode).Distinct())
        {
            switch (vpnErrorCode)
            {
                case VpnErrorCode.IntegrityCheckFailed:
                {
                    Log.Info("Integrity check failed. Client will reconnect.");
                    break;
                }
            }
        }
    }

    private bool NeedsVpnCertificateRenewal(SiteStatus status)
    {
        return status.VpnErrorCode.IsBadClientCertificate();
    }

    /// <summary>
    /// Changes the status text on the existing objects in place; because Sites is not reassigned,
    /// GetSitesOnChange does not report this as a change.
    /// </summary>
    public void SetAllSitesDisconnected()
    {
        lock (_internalLock)
        {
            foreach (var (_, site) in Sites?.Statuses ?? [])
            {
                site.Status = "disconnected";
            }
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_internalLock)
        {
            // Swapping in a new list under the lock lets the caller own the returned list while
            // later additions go to the new one.
            var popped = _disconnectedSites;
            _disconnectedSites = [];
            return popped;
        }
    }

    public bool ArePrerequisitesFulfilled()
    {
        lock (_internalLock)
        {
            return ReportPrerequisites(GetUnfulfilledPrerequisite());
        }
    }

    /// <summary>
    /// Checks run in a fixed order and only the first unmet one is reported; e.g. with an expired
    /// claims token and suspension, the reason is "claims token expired".
    /// </summary>
    private string? GetUnfulfilledPrerequisite()
    {
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            return "claims token expired";
        }

        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            return "entitlement tokens expired";
        }

        if (_waitingForVpnCertificate)
        {
            return "waiting for VPN certificate";
        }

        if (Suspended)
        {
            return "suspended";
        }

        return null;
    }

    private bool ReportPrerequisites(string? unfulfilledPrerequisite)
    {
        if (_unfulfilledPrerequisite != unfulfilledPrerequisite)
        {
            _unfulfilledPrerequisite = unfulfilledPrerequisite;
            Log.Info(unfulfilledPrerequisite == null ? "Prerequisites fulfilled." : $"Prerequisites not fulfilled: {unfulfilledPrerequisite}.");
        }
        return unfulfilledPrerequisite == null;
    }

    /// <summary>
    /// Uses the first status whose gateway name matches; the result is true only if that site is
    /// Up, false when there is no match.
    /// </summary>
    public bool IsLoggedInToGateway(string gatewayName)
    {
        lock (_internalLock)
        {
            return Sites?.Statuses?.Values.FirstOrDefault(x => x.GatewayName == gatewayName)?.SiteState == SiteState.Up;
        }
    }

    /// <summary>
    /// Adapts the entitlement-token event to its task-returning signature; the rebuild runs
    /// synchronously before the completed task is returned.
    /// </summary>
    private Task UpdateSiteConfigAsync(object obj)
    {
        UpdateSiteConfig(obj);
        return Task.CompletedTask;
    }

    public void UpdateSiteConfig(object _)
    {
        UpdateSiteConfig();
    }

    public void UpdateSiteConfig()
    {
        lock (_internalLock)
        {
            // Without claims token or authorization data nothing is published and the previous
            // SiteConfig stays.
            if (_tokenProvider.ClaimsToken is null || _tokenProvider.AuthorizationData is null)
            {
                return;
            }

            var siteConfigs = new List<SiteDefinition>();
            // When a prerequisite is unmet the config is still published, but with an empty site
            // list, so the DNS, ringfence and certificate settings stay current while no sites are
            // deployed.
            if (ArePrerequisitesFulfilled())
            {
                foreach (EntitlementToken token in _tokenProvider.AuthorizationData.Tokens)
                {
                    var context = _certificateProvider.GetSpa(token);
                    SpaConfigWithMode spa = context.ToSpaConfig();

                    var siteConfigSite = SiteParser.CreateSite(token, spa);
                    siteConfigs.Add(siteConfigSite);
                }
            }

            var validControllerUrls = new List<string>();

            if (_controllerUrl.Url is not null)
            {
                // Handle raw IPv6 controller hosts by wrapping in brackets for controller URL filter
                var hostEntry = _controllerUrl.Url.Host;
                // E.g. host fd00::1 on port 443 becomes "[fd00::1]:443", so the port separator
                // stays unambiguous.
                if (hostEntry.Contains(":") && !hostEntry.Contains("["))
                {
                    hostEntry = $"[{hostEntry}]";
                }
                validControllerUrls.Add($"{hostEntry}:{_controllerUrl.Url.Port.ToString()}");
            }

            var ringfenceRules = new List<RingfenceContract>();
            // Flattens each rule into one contract per action, all sharing the rule's name; when
            // an action lists no ports its Types are sent in the Ports field.
            foreach (var ringfenceRule in _tokenProvider.AuthorizationData.RingfenceRules)
            {
                foreach (var ringfenceAction in ringfenceRule.Actions)
                {
                    ringfenceRules.Add(new RingfenceContract
                    {
                        Name = ringfenceRule.Name,
                        Action = ringfenceAction.Action,
                        Direction = ringfenceAction.Direction,
                        Protocol = ringfenceAction.Protocol,
                        Hosts = ringfenceAction.Hosts,
                        Ports = ringfenceAction.Ports.Count > 0 ? ringfenceAction.Ports : ringfenceAction.Types
                    });
                }
            }

            // Converts minutes to seconds, e.g. 15 minutes gives 900; 0 when the timeout is
            // disabled or authentication data is missing.
            var networkIdleTimeout = (_tokenProvider.AuthenticationData?.NetworkInactivityTimeoutEnabled ?? false)
                ? 60 * _tokenProvider.AuthenticationData.InactivityTimeoutMinutes
                : 0;

            // Local DNS blocking is on if either authentication or authorization data asks for it,
            // and the tamper-proofing flag drives all three verify settings.
            SiteConfig = new SiteConfig(siteConfigs)
            {
                CaCert = _certificateProvider.CaCertificate,
                ClientCertificateP12 = _certificateProvider.VpnCertificate,
                DnsServers = _tokenProvider.AuthenticationData?.DnsServers,
                DnsSearchDomains = _tokenProvider.AuthenticationData?.DnsSearchDomains,
                PolicyDnsDomains = _tokenProvider.AuthorizationData.DnsSettings!.ToDomains(),
                DnsIpRegistrations = _tokenProvider.AuthorizationData.DnsSettings.ToDnsIpRegistrations(),
                BlockLocalDnsRequests = (_tokenProvider.AuthenticationData?.BlockLocalDnsRequests ?? false) || _tokenProvider.AuthorizationData.BlockLocalDnsRequests,
                EnforceWindowsNetworkProfileAsDomain = _tokenProvider.AuthenticationData?.EnforceWindowsNetworkProfileAsDomain ?? false,
                RingfenceRules = ringfenceRules,
                VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
                VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
                VerifyAutoConfigUrl = _tokenProvider.AuthorizationData.TamperProofing,
                Controllers = validControllerUrls,
                Background = _isAlwaysOnHeadlessClient,
                ProxyAutoConfigUrl = _tokenProvider.AuthorizationData.ProxyAutoConfigUrl,
                ProxyAutoConfigUrlPersist = _tokenProvider.AuthorizationData.ProxyAutoConfigPersist,
                OverrideSrcIp = _overrideSrcIpProvider.OverrideSrcIp,
                NetworkIdleTimeout = networkIdleTimeout
            };
        }
    }

    /// <summary>
    /// The event is raised even for a null config; only the debug dump is skipped.
    /// </summary>
    private void NotifyOnSiteConfigUpdated(SiteConfig? siteConfig)
    {
        if (siteConfig != null)
        {
            Log.Debug(siteConfig.ToString());
        }
        OnSiteConfigUpdated?.Invoke(siteConfig);
    }
}
