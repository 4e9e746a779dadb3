/*
 * Tracks the connection state of one site from periodic status updates. Each Process call first
 * derives the connected flag, traffic mode and unreachability bookkeeping from the status. It then
 * creates, replaces or disposes the gateway logic according to the site state and gateway name,
 * and finally forwards the tick to whatever gateway logic remains. Unreachable combines the time
 * of the first failing disconnect with how many distinct gateways have failed, compared against
 * the factory's gateway count. Changes to IsConnected are pushed into the shared ClientAppSource,
 * which is also handed to every gateway logic the site creates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Vpn;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites
{
    public class SiteLogic
    {
        private string _siteId;
        private IGatewayLogicFactory _gatewayLogicFactory;
        private readonly TimeProvider _timeProvider;
        public readonly ClientAppSource ClientAppSource;
        private IGatewayLogic _gatewayLogic;
        private TrafficMode _prevTrafficMode;
        private bool _isConnected = false;
        /// <summary>
        /// Time of the first qualifying disconnect report; later reports keep it, so the hysteresis
        /// window is measured from the first failure until an Up status or ResetStaleness clears
        /// it.
        /// </summary>
        private DateTimeOffset? _disconnectedAt = null;
        /// <summary>
        /// Names of gateways that reported Disconnected with a nonzero VPN error code; as a set,
        /// repeated reports from one gateway count once.
        /// </summary>
        private readonly HashSet<string> _unreachableGateways;
        private const int SiteUnreachableHysteresis = 30; // seconds; Site must be disconnected for at least 30 seconds before it is considered unreachable

        public SiteLogic(string siteId, IGatewayLogicFactory gatewayLogicFactory, TimeProvider timeProvider = null)
        {
            _siteId = siteId;
            _gatewayLogicFactory = gatewayLogicFactory;
            // Falls back to the system clock when no provider is injected, so Unreachable can be
            // driven by a fake clock.
            _timeProvider = timeProvider ?? TimeProvider.System;
            ClientAppSource = new ClientAppSource(_siteId);
            SiteReference = new SiteReference(_siteId);
            _unreachableGateways = new HashSet<string>();
        }

        public SiteReference SiteReference { get; }
        public TrafficMode TrafficMode { get; private set; }

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Only real transitions write ClientAppSource.IsOnline, so repeated identical
                // statuses cause no updates there.
                if (_isConnected == value)
                {
                    return;
                }

                _isConnected = value;
                ClientAppSource.IsOnline = _isConnected;
            }
        }

        public bool Unreachable
        {
            // Example: first failure at t=0 on a site with 2 gateways, both recorded; at t=30
            // elapsed 30 is not above 30 so false; at t=31 the count 2 >= 2 gives true.
            get
            {
                // A Site is considered unreachable when all of its gateways have reported a disconnect.
                if (_disconnectedAt == null)
                {
                    return false;
                }

                if ((_timeProvider.GetUtcNow() - (DateTimeOffset)_disconnectedAt).TotalSeconds <= SiteUnreachableHysteresis)
                {
                    return false;
                }

                return _unreachableGateways.Count >= _gatewayLogicFactory.GetNumberOfGateways(SiteReference.SiteId);
            }
        }

        public bool NeedsUpdate
        {
            // Always true while disconnected; when connected it defers to the gateway logic, and
            // false if there is none.
            get
            {
                if (!IsConnected)
                {
                    return true;
                }

                return _gatewayLogic?.NeedsUpdate ?? false;
            }
        }

        public void NotifySitesUnreachableUpdated(List<SiteIdentifier> unreachableSites)
        {
            _gatewayLogic?.NotifySitesUnreachableUpdated(unreachableSites);
        }

        public void ResetStaleness()
        {
            // Clears the same state an Up status clears, restarting the hysteresis window.
            _disconnectedAt = null;
            _unreachableGateways.Clear();
        }

        public void Dispose()
        {
            // With no gateway logic nothing is cleared, so a second call does nothing.
            if (_gatewayLogic == null)
            {
                return;
            }

            Debug.Log.Debug(_siteId.CreateCallerLog("Disposing gatewayLogic"));
            ClientAppSource.Clear();
            _gatewayLogic.Dispose();
            _gatewayLogic = null;
        }

        public void Process(SiteStatus siteStatus, Time currentTime)
        {
            // Runs before the switch below, so IsConnected is judged against the gateway logic
            // from before any replacement in this call.
            UpdateSiteStatus(siteStatus);

            switch (siteStatus.SiteState)
            {
                case SiteState.Down:
                    // Unlike Dispose, this leaves ClientAppSource untouched.
                    _gatewayLogic?.Dispose();
                    _gatewayLogic = null;
                    break;

                case SiteState.Up:
                case SiteState.Disconnected:
                    // A status naming the same gateway keeps the existing instance; a different
                    // name replaces it through ConnectGateway.
                    if (_gatewayLogic == null || siteStatus.GatewayName != _gatewayLogic.GatewayName)
                    {
                        Debug.Log.Debug(_siteId.CreateCallerLog("Connecting to gateway"));

                        if (siteStatus.GatewayName == null)
                        {
                            // A null name leaves any previous gateway logic in place, and it still
                            // receives Process below.
                            Debug.Log.Warn("Site status gateway name is null. Cannot connect gateway.");
                        }
                        else
                        {
                            ConnectGateway(siteStatus.GatewayName);
                        }
                    }
                    break;
            }

            // Also ticks a gateway logic created moments ago in the switch above.
            _gatewayLogic?.Process(currentTime);
        }

        private void UpdateSiteStatus(SiteStatus siteStatus)
        {
            // Requires both the Up state and a connected gateway logic; with no gateway logic the
            // site counts as disconnected.
            IsConnected = siteStatus.SiteState == SiteState.Up && (_gatewayLogic?.IsConnected ?? false);

            TrafficMode = MapTrafficMode(siteStatus.NatMode);

            // A None mode is never stored in _prevTrafficMode, so Relay, None, Relay logs only the
            // first Relay.
            if (TrafficMode != TrafficMode.None && TrafficMode != _prevTrafficMode)
            {
                _prevTrafficMode = TrafficMode;
                Debug.Log.Info(_siteId.CreateCallerLog($"Using traffic mode {TrafficMode}"));
            }

            switch (siteStatus.SiteState)
            {
                case SiteState.Up:
                    {
                        _disconnectedAt = null;
                        _unreachableGateways.Clear();
                        break;
                    }

                case SiteState.Disconnected:
                    {
                        // Disconnects without an error code or gateway name do not count toward
                        // unreachability and do not start the window.
                        if (siteStatus.VpnErrorCode == 0 || string.IsNullOrEmpty(siteStatus.GatewayName))
                        {
                            break;
                        }

                        _disconnectedAt ??= _timeProvider.GetUtcNow();
                        _unreachableGateways.Add(siteStatus.GatewayName);

                        break;
                    }
            }
        }

        private static TrafficMode MapTrafficMode(string natMode)
        {
            if (string.IsNullOrEmpty(natMode))
            {
                return TrafficMode.None;
            }

            // Matching is case-insensitive: "Relay" maps to Relay, and any unknown value maps to
            // None.
            return natMode.ToLowerInvariant() switch
            {
                "direct" => TrafficMode.Direct,
                "direct-via-natt" => TrafficMode.DirectNatTraversal,
                "relay" => TrafficMode.Relay,
                _ => TrafficMode.None
            };
        }

        private void ConnectGateway(string gatewayId)
        {
            // The old gateway logic is disposed before the new one is created, and SiteReference
            // records the new gateway name first.
            _gatewayLogic?.Dispose();
            SiteReference.GatewayName = gatewayId;
            _gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(SiteReference.SiteId, gatewayId, _siteId, ClientAppSource);
        }
    }
}
