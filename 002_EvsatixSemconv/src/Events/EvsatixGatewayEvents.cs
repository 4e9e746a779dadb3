namespace Evsatix.Semconv.Events;

/// <summary>
/// Event names for gateway daemons. Most of them use the bare daemon name as a prefix, such as
/// gonamed, guacd, had, proxyd and vpnd. The sessiond events instead carry the full
/// evsatix.gateway.sessiond prefix, so a query by prefix has to allow for both forms. The daemon
/// prefixes must be kept as they are, because these strings are matched exactly wherever the events
/// are read.
/// </summary>
public static class EvsatixGatewayEvents
{
    /// <summary>
    /// A NOTIFY message from a zone master was accepted by the gateway DNS coordinator.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_DNS_NOTIFY_RECEIVED = "gonamed.dns.notify_received";

    /// <summary>
    /// The DNS coordinator could not reach any configured upstream resolver for an exact or wildcard name lookup. The affected query returns a server failure (SERVFAIL) until an upstream becomes reachable again.
    /// Note: The number of failed upstreams is reported in `.body`.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_DNS_UPSTREAM_FAILED = "gonamed.dns.upstream_failed";

    /// <summary>
    /// DNS coordinator zone transfer failed
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_DNS_ZONE_TRANSFER_FAILED = "gonamed.dns.zone_transfer_failed";

    /// <summary>
    /// No resolver policy entry matched the name.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_NAME_NO_MATCHING_RESOLVER = "gonamed.name.no_matching_resolver";

    /// <summary>
    /// The coordinator could not fetch name-resolution configuration from the controller.
    /// Note: Name resolution indexes are left empty until the next refresh cycle succeeds.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_NAME_RESOLUTION_FAILED = "gonamed.name.resolution_failed";

    /// <summary>
    /// The coordinator exhausted its stability-poll budget without two consecutive matching name-resolution configuration-derived change markers.
    /// Note: Adopted configuration is intentionally left on the last known-good value for delayed configuration-change adoption.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_NAME_UNSTABLE = "gonamed.name.unstable";

    /// <summary>
    /// The coordinator rebuilt the name-resolution index and updated the DNS coordinator configuration.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_NAME_UPDATED = "gonamed.name.updated";

    /// <summary>
    /// The coordinator could not fetch DNS provider configuration from the controller.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_PROVIDER_REFRESH_FAILED = "gonamed.provider.refresh_failed";

    /// <summary>
    /// The coordinator rebuilt provider zones and, when needed, restored or updated the coordinator zone database.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_PROVIDER_REFRESHED = "gonamed.provider.refreshed";

    /// <summary>
    /// The coordinator refresh procedure waited longer than the configured timeout for the next change-subscription tick.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_PROVIDER_WAIT_TIMEOUT = "gonamed.provider.wait_timeout";

    /// <summary>
    /// The coordinator reloaded configuration:
    /// 1. changed configuration paths (trigger).
    /// 2. target coordinator runtime (target)
    /// 3. selected reload strategy: `unchanged`, `full` (strategy).
    /// 4. Restart systemd unit, if needed (restarted)
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_RELOAD = "gonamed.reload";

    /// <summary>
    /// The coordinator service process started successfully:
    /// 1. semantic configuration version (configVersion).
    /// 2. optional DNS coordinator version (dnsCoordinatorVersion).
    /// 3. optional name-resolution version (nameResolvedVersion).
    /// 4. optional DNS provider version (dnsProviderVersion).
    /// 5. optional name-resolution coordinator version (nameResolutionCoordinatorVersion).
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_STARTUP = "gonamed.startup";

    /// <summary>
    /// The coordinator removed a disconnected DNS subscriber.
    /// Note: Late disconnect signals from an earlier subscriber generation are logged as a warning and ignored.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_DISCONNECTED = "gonamed.subscriber.disconnected";

    /// <summary>
    /// The coordinator could not deliver a configuration-change notification to one subscriber.
    /// Note: Only the failing subscriber is closed; healthy subscribers keep receiving future notifications.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_NOTIFY_FAILED = "gonamed.subscriber.notify_failed";

    /// <summary>
    /// The coordinator accepted a DNS subscriber and replayed the current configuration-derived change markers.
    /// Note: Accepted but unhealthy subscribers are logged separately at warning level.
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_REGISTERED = "gonamed.subscriber.registered";

    /// <summary>
    /// Session terminator received a new access control list (ACL)
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ACL_APPLIED = "guacd.acl.applied";

    /// <summary>
    /// The TCP connection to the target could not be established.
    /// Incoming Payload: host, port, reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_CONNECT_FAILED = "guacd.backend.connect_failed";

    /// <summary>
    /// The Guacamole handshake was rejected by the backend.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_HANDSHAKE_FAILED = "guacd.backend.handshake_failed";

    /// <summary>
    /// Session terminator heartbeat indicated a new backoff or recovered from one
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_HEALTH_CHANGED = "guacd.backend.health_changed";

    /// <summary>
    /// A process reloaded and applied credentials from the run folder
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_CREDENTIALS_UPDATED = "guacd.credentials.updated";

    /// <summary>
    /// Session terminator accepted connection on the IPC channel
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_IPC_CONNECTED = "guacd.ipc.connected";

    /// <summary>
    /// Session terminator closed connection on the IPC channel
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_IPC_DISCONNECTED = "guacd.ipc.disconnected";

    /// <summary>
    /// An observer client was paired to a main session.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_OBSERVER_JOINED = "guacd.observer.joined";

    /// <summary>
    /// An observer client closed.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_OBSERVER_LEFT = "guacd.observer.left";

    /// <summary>
    /// The SHA-256 hash of a session recording could not be computed.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_HASH_FAILED = "guacd.recording.hash_failed";

    /// <summary>
    /// A new recording file was opened for a monitored session.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_OPENED = "guacd.recording.opened";

    /// <summary>
    /// Old session recordings were deleted to free disk space.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_PRUNED = "guacd.recording.pruned";

    /// <summary>
    /// A leftover unsealed recording from a previous process was adopted as a prior segment.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_RECONCILED = "guacd.recording.reconciled";

    /// <summary>
    /// A session recording was finalized and moved out of the in-progress directory.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_SEALED = "guacd.recording.sealed";

    /// <summary>
    /// The storage for session recordings is full.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_STORAGE_FULL = "guacd.recording.storage_full";

    /// <summary>
    /// The session recording file could not be created on disk.
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_UNAVAILABLE = "guacd.recording.unavailable";

    /// <summary>
    /// Process has reloaded and applied a new configuration
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RELOAD = "guacd.reload";

    /// <summary>
    /// Session terminator received an invalid session parameter request
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_REQUEST_INVALID = "guacd.request.invalid";

    /// <summary>
    /// A session viewer disconnected
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_ENDED = "guacd.session.ended";

    /// <summary>
    /// A session viewer connected
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_STARTED = "guacd.session.started";

    /// <summary>
    /// Session terminator received a session termination request
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_TERMINATE_REQUESTED = "guacd.session.terminate_requested";

    /// <summary>
    /// A session viewer disconnected by explicit termination request
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_TERMINATED = "guacd.session.terminated";

    /// <summary>
    /// Process has started successfully
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_STARTUP = "guacd.startup";

    /// <summary>
    /// Session terminator received a session token that was not accepted
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TOKEN_DENIED = "guacd.token.denied";

    /// <summary>
    /// Session terminator issued a new session token
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TOKEN_ISSUED = "guacd.token.issued";

    /// <summary>
    /// Failed to send an advertisement
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_ADVERTISEMENT_FAILED = "had.advertisement.failed";

    /// <summary>
    /// Sent an advertisement to the peer
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_ADVERTISEMENT_SENT = "had.advertisement.sent";

    /// <summary>
    /// Failed to establish BPF filter
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_ERROR_BPF_FAILED = "had.error.bpf_failed";

    /// <summary>
    /// Failed to join or leave multicast group
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_ERROR_MULTICAST_JOIN_FAILED = "had.error.multicast_join_failed";

    /// <summary>
    /// Failed to initialize pcap library
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_ERROR_PCAP_OPEN_FAILED = "had.error.pcap_open_failed";

    /// <summary>
    /// Added an IP to the node interfaces
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IP_ADDED = "had.ip.added";

    /// <summary>
    /// Relinquished IP address ownership
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IP_RELINQUISHED = "had.ip.relinquished";

    /// <summary>
    /// Removed IP addresses from the node interfaces
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IP_REMOVED = "had.ip.removed";

    /// <summary>
    /// Announcing IP address takeover to other hosts
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IP_TAKEOVER_ANNOUNCED = "had.ip.takeover_announced";

    /// <summary>
    /// A new IPC connection was established
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IPC_CONNECTED = "had.ipc.connected";

    /// <summary>
    /// The IPC connection was terminated
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IPC_DISCONNECTED = "had.ipc.disconnected";

    /// <summary>
    /// An IPC connection was registered (will start receiving notifications)
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IPC_REGISTERED = "had.ipc.registered";

    /// <summary>
    /// Reloaded
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_RELOAD = "had.reload";

    /// <summary>
    /// Node interface is lacking Link-Local
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_WARN_INTERFACE_NO_LINKLOCAL = "had.warn.interface_no_linklocal";

    /// <summary>
    /// Received an invalid ip from the config
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_WARN_INVALID_IP = "had.warn.invalid_ip";

    /// <summary>
    /// Received an invalid subnet from the config
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_WARN_INVALID_SUBNET = "had.warn.invalid_subnet";

    /// <summary>
    /// Backend stream closed or got an error
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_BACKEND_RECONNECT = "proxyd.backend.reconnect";

    /// <summary>
    /// Failed to initialize listening sockets
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_ERROR_LISTENER_BIND_FAILED = "proxyd.error.listener_bind_failed";

    /// <summary>
    /// Failed to initialize spa listening sockets
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_ERROR_SPA_SETUP_FAILED = "proxyd.error.spa_setup_failed";

    /// <summary>
    /// Failed to handoff client connection to TLS tunnel thread
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_HANDOFF_FAILED = "proxyd.handoff.failed";

    /// <summary>
    /// NAT-T hole punch timeout failure
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_NATT_HOLE_PUNCH_FAILED = "proxyd.natt.hole_punch.failed";

    /// <summary>
    /// Failed to setup NAT-T communication between client and gateway
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_NATT_RELAY_SETUP_FAILED = "proxyd.natt.relay.setup_failed";

    /// <summary>
    /// NAT-T relay slowness warning count threshold exceeded
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_NATT_RELAY_THRESHOLD_EXCEEDED = "proxyd.natt.relay.threshold_exceeded";

    /// <summary>
    /// Reloaded
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_RELOAD = "proxyd.reload";

    /// <summary>
    /// Source connection is rejected because of SPA failure
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SIGNAL_REJECTED = "proxyd.signal.rejected";

    /// <summary>
    /// Periodic SPA request rejection summary (per-reason count)
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_REJECTIONS_SUMMARY = "proxyd.spa.rejections.summary";

    /// <summary>
    /// Daemon startup
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_STARTUP = "proxyd.startup";

    /// <summary>
    /// Received an invalid NAT_INFO payload from client
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_WARN_INVALID_NAT_INFO = "proxyd.warn.invalid_nat_info";

    /// <summary>
    /// An alert was triggered
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ALERT_TRIGGERED = "evsatix.gateway.sessiond.alert_triggered";

    /// <summary>
    /// The audit log could not be created for some reason
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_AUDIT_LOG_NOT_CREATED = "evsatix.gateway.sessiond.audit_log_not_created";

    /// <summary>
    /// Received claims token was accepted and applied
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CLAIMS_TOKEN_ACCEPTED = "evsatix.gateway.sessiond.claims_token_accepted";

    /// <summary>
    /// Received claims token expired while the session is active
    /// Note: When the device posture can no longer be validated, the session locks, but not removed yet.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CLAIMS_TOKEN_EXPIRED = "evsatix.gateway.sessiond.claims_token_expired";

    /// <summary>
    /// Received claims token didn't pass the validation
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CLAIMS_TOKEN_NOT_ACCEPTED = "evsatix.gateway.sessiond.claims_token_not_accepted";

    /// <summary>
    /// Client was notified of a token revocation
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CLIENT_NOTIFICATION_TOKEN_REVOCATION = "evsatix.gateway.sessiond.client_notification_token_revocation";

    /// <summary>
    /// Received device claims for evaluation
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_DEVICE_CLAIMS_ACCEPTED = "evsatix.gateway.sessiond.device_claims_accepted";

    /// <summary>
    /// Received entitlement token is accepted
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_ACCEPTED = "evsatix.gateway.sessiond.entitlement_token_accepted";

    /// <summary>
    /// Evaluation of entitlement token
    /// Note: It's emitted each time a client is expected to receive/refresh an entitlement token.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_EVALUATED = "evsatix.gateway.sessiond.entitlement_token_evaluated";

    /// <summary>
    /// Sent entitlement token is expired and the client will be disconnected.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_EXPIRED = "evsatix.gateway.sessiond.entitlement_token_expired";

    /// <summary>
    /// Received entitlement didn't pass the validation and the client will be disconnected.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_NOT_ACCEPTED = "evsatix.gateway.sessiond.entitlement_token_not_accepted";

    /// <summary>
    /// Logged when the session evaluator starts a new subprocess to handle the request
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_EVALUATION_LOG = "evsatix.gateway.sessiond.evaluation_log";

    /// <summary>
    /// Reverse DNS lookup result
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_RDNS_RESOLUTION = "evsatix.gateway.sessiond.rdns_resolution";

    /// <summary>
    /// Gateway has successfully triggered a remedy action
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REMEDY_ACTION_TRIGGERED = "evsatix.gateway.sessiond.remedy_action_triggered";

    /// <summary>
    /// Remedy condition evaluated based on the session claims
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REMEDY_CONDITIONS_EVALUATED = "evsatix.gateway.sessiond.remedy_conditions_evaluated";

    /// <summary>
    /// A new session has been created
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SESSION_CREATED = "evsatix.gateway.sessiond.session_created";

    /// <summary>
    /// Client reconnected before claims token expiration and session pruning.
    /// This is because VPND has received/accepted claims token and connected to gateway.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SESSION_RECONNECTED = "evsatix.gateway.sessiond.session_reconnected";

    /// <summary>
    /// Claims token expired and the session is removed because of repeated claims token validation failures.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SESSION_REMOVED = "evsatix.gateway.sessiond.session_removed";

    /// <summary>
    /// Device signed out, sent by client or via device quarantine by admin.
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SESSION_SIGNED_OUT = "evsatix.gateway.sessiond.session_signed_out";

    /// <summary>
    /// Process aborted because of a FIPS failure
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_ERROR_FIPS_ABORT = "vpnd.error.fips_abort";

    /// <summary>
    /// Failed to initialize listening sockets
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_ERROR_LISTENER_BIND_FAILED = "vpnd.error.listener_bind_failed";

    /// <summary>
    /// Failed to initialize TLS certificates for VPN tunneling
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_ERROR_TLS_SETUP_FAILED = "vpnd.error.tls_setup_failed";

    /// <summary>
    /// Periodic firewall verdict summary (per client)
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_FIREWALL_VERDICTS_SUMMARY = "vpnd.firewall.verdicts.summary";

    /// <summary>
    /// Connected to gonamed
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_GONAMED_CONNECTED = "vpnd.gonamed.connected";

    /// <summary>
    /// Gonamed disconnected due to some error
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_GONAMED_DISCONNECTED = "vpnd.gonamed.disconnected";

    /// <summary>
    /// Client failed to complete vpn tunnel handshake.
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_HANDSHAKE_FAILED = "vpnd.handshake.failed";

    /// <summary>
    /// VPN packet dropped by IP access rules
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS = "vpnd.ip_access";

    /// <summary>
    /// Failed to register the client with sessiond
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_REGISTRATION_FAILED = "vpnd.registration.failed";

    /// <summary>
    /// Reloaded
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_RELOAD = "vpnd.reload";

    /// <summary>
    /// Session daemon has disconnected due to the specified error
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_SESSIOND_DISCONNECTED = "vpnd.sessiond.disconnected";

    /// <summary>
    /// Sessiond IPC write has been stalled for longer than 10 seconds
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_SESSIOND_WRITE_STALLED = "vpnd.sessiond.write_stalled";

    /// <summary>
    /// VPN daemon process has just been started with the given pid
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_STARTUP = "vpnd.startup";

    /// <summary>
    /// Failed to initialize tun interface
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUN_SETUP_FAILED = "vpnd.tun.setup_failed";

    /// <summary>
    /// Gateway and client have closed the connection, included byte transfer info
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUNNEL_CLOSED = "vpnd.tunnel.closed";

    /// <summary>
    /// TCP connection established
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUNNEL_CONNECTED = "vpnd.tunnel.connected";

    /// <summary>
    /// VPN tunnel with multiple pop sites has been established the given source host connected to the specified gateway appliance named
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUNNEL_ESTABLISHED = "vpnd.tunnel.established";

    /// <summary>
    /// Client heartbeat expired
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_WARN_HEARTBEAT_TIMEOUT = "vpnd.warn.heartbeat_timeout";
}
