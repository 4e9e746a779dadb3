namespace Evsatix.Semconv.Attributes;

public static class EvsatixGatewayAttributes
{
    /// <summary>
    /// acl action id
    /// </summary>
    public const string EVSATIX_GATEWAY_ACL_ACTION_ID = "evsatix.gateway.acl.action_id";

    /// <summary>
    /// acl rule action
    /// </summary>
    public const string EVSATIX_GATEWAY_ACL_ACTION_NAME = "evsatix.gateway.acl.action_name";

    /// <summary>
    /// acl has remedy
    /// </summary>
    public const string EVSATIX_GATEWAY_ACL_HAS_REMEDY = "evsatix.gateway.acl.has_remedy";

    /// <summary>
    /// acl rule count
    /// </summary>
    public const string EVSATIX_GATEWAY_ACL_RULE_COUNT = "evsatix.gateway.acl.rule_count";

    /// <summary>
    /// condition cache hit
    /// </summary>
    public const string EVSATIX_GATEWAY_CONDITION_CACHE_HIT = "evsatix.gateway.condition.cache_hit";

    /// <summary>
    /// condition expression hash
    /// </summary>
    public const string EVSATIX_GATEWAY_CONDITION_EXPRESSION_HASH = "evsatix.gateway.condition.expression_hash";

    /// <summary>
    /// condition name
    /// </summary>
    public const string EVSATIX_GATEWAY_CONDITION_NAME = "evsatix.gateway.condition.name";

    /// <summary>
    /// condition result
    /// </summary>
    public const string EVSATIX_GATEWAY_CONDITION_RESULT = "evsatix.gateway.condition.result";

    /// <summary>
    /// condition wait ms
    /// </summary>
    public const string EVSATIX_GATEWAY_CONDITION_WAIT_MS = "evsatix.gateway.condition.wait_ms";

    /// <summary>
    /// connection id
    /// </summary>
    public const string EVSATIX_GATEWAY_CONNECTION_ID = "evsatix.gateway.connection.id";

    /// <summary>
    /// configured connector subnet count
    /// </summary>
    public const string EVSATIX_GATEWAY_CONNECTOR_SUBNET_COUNT = "evsatix.gateway.connector_subnet.count";

    /// <summary>
    /// connector subnet invalid
    /// </summary>
    public const string EVSATIX_GATEWAY_CONNECTOR_SUBNET_INVALID = "evsatix.gateway.connector_subnet.invalid";

    /// <summary>
    /// connector subnet ips count
    /// </summary>
    public const string EVSATIX_GATEWAY_CONNECTOR_SUBNET_IPS_COUNT = "evsatix.gateway.connector_subnet.ips.count";

    /// <summary>
    /// connector subnet sample
    /// </summary>
    public const string EVSATIX_GATEWAY_CONNECTOR_SUBNET_SAMPLE = "evsatix.gateway.connector_subnet.sample";

    /// <summary>
    /// dns answers count
    /// </summary>
    public const string EVSATIX_GATEWAY_DNS_ANSWERS_COUNT = "evsatix.gateway.dns.answers.count";

    /// <summary>
    /// opcode
    /// </summary>
    public const string EVSATIX_GATEWAY_DNS_OPCODE = "evsatix.gateway.dns.opcode";

    /// <summary>
    /// a
    /// </summary>
    public const string EVSATIX_GATEWAY_DNS_QUESTIONS_A = "evsatix.gateway.dns.questions.a";

    /// <summary>
    /// aaaa
    /// </summary>
    public const string EVSATIX_GATEWAY_DNS_QUESTIONS_AAAA = "evsatix.gateway.dns.questions.aaaa";

    /// <summary>
    /// dns questions count
    /// </summary>
    public const string EVSATIX_GATEWAY_DNS_QUESTIONS_COUNT = "evsatix.gateway.dns.questions.count";

    /// <summary>
    /// entitlement name
    /// </summary>
    public const string EVSATIX_GATEWAY_ENTITLEMENT_NAME = "evsatix.gateway.entitlement.name";

    /// <summary>
    /// entitlement routing
    /// </summary>
    public const string EVSATIX_GATEWAY_ENTITLEMENT_ROUTING = "evsatix.gateway.entitlement.routing";

    /// <summary>
    /// failover peer mac
    /// </summary>
    public const string EVSATIX_GATEWAY_FAILOVER_PEER_MAC = "evsatix.gateway.failover.peer.mac";

    /// <summary>
    /// failover trigger
    /// </summary>
    public const string EVSATIX_GATEWAY_FAILOVER_TRIGGER = "evsatix.gateway.failover.trigger";

    /// <summary>
    /// gonamed dns upstream status code
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_DNS_UPSTREAM_STATUS_CODE = "evsatix.gateway.gonamed.dns.upstream.status_code";

    /// <summary>
    /// dns zone
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_DNS_ZONE = "evsatix.gateway.gonamed.dns.zone";

    /// <summary>
    /// gonamed name consecutive errors
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_NAME_CONSECUTIVE_ERRORS = "evsatix.gateway.gonamed.name.consecutive_errors";

    /// <summary>
    /// provider refresh duration ms
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_PROVIDER_REFRESH_DURATION_MS = "evsatix.gateway.gonamed.provider.refresh.duration_ms";

    /// <summary>
    /// provider wait timeout ms
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_PROVIDER_WAIT_TIMEOUT_MS = "evsatix.gateway.gonamed.provider.wait.timeout_ms";

    /// <summary>
    /// gonamed reload reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_RELOAD_REASON = "evsatix.gateway.gonamed.reload.reason";

    /// <summary>
    /// reload restart required
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_RELOAD_RESTART_REQUIRED = "evsatix.gateway.gonamed.reload.restart_required";

    /// <summary>
    /// resolvers count
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_RESOLVERS_COUNT = "evsatix.gateway.gonamed.resolvers.count";

    /// <summary>
    /// subscriber id
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_ID = "evsatix.gateway.gonamed.subscriber.id";

    /// <summary>
    /// subscriber name
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_NAME = "evsatix.gateway.gonamed.subscriber.name";

    /// <summary>
    /// subscriber names updates
    /// </summary>
    public const string EVSATIX_GATEWAY_GONAMED_SUBSCRIBER_NAMES_UPDATES = "evsatix.gateway.gonamed.subscriber.names_updates";

    /// <summary>
    /// guacd acl enabled
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ACL_ENABLED = "evsatix.gateway.guacd.acl.enabled";

    /// <summary>
    /// guacd acl rules count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ACL_RULES_COUNT = "evsatix.gateway.guacd.acl.rules_count";

    /// <summary>
    /// guacd acl tun ip count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ACL_TUN_IP_COUNT = "evsatix.gateway.guacd.acl.tun_ip_count";

    /// <summary>
    /// guacd admin dn
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ADMIN_DN = "evsatix.gateway.guacd.admin.dn";

    /// <summary>
    /// guacd admin outcome
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ADMIN_OUTCOME = "evsatix.gateway.guacd.admin.outcome";

    /// <summary>
    /// guacd backend address
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_ADDRESS = "evsatix.gateway.guacd.backend.address";

    /// <summary>
    /// guacd backend health
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_HEALTH = "evsatix.gateway.guacd.backend.health";

    /// <summary>
    /// guacd backend stage
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_BACKEND_STAGE = "evsatix.gateway.guacd.backend.stage";

    /// <summary>
    /// guacd client tun ip
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_CLIENT_TUN_IP = "evsatix.gateway.guacd.client.tun_ip";

    /// <summary>
    /// guacd credential injection
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_CREDENTIAL_INJECTION = "evsatix.gateway.guacd.credential.injection";

    /// <summary>
    /// guacd credentials entries count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_CREDENTIALS_ENTRIES_COUNT = "evsatix.gateway.guacd.credentials.entries_count";

    /// <summary>
    /// guacd deny reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_DENY_REASON = "evsatix.gateway.guacd.deny.reason";

    /// <summary>
    /// guacd entitlement id
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ENTITLEMENT_ID = "evsatix.gateway.guacd.entitlement.id";

    /// <summary>
    /// guacd entitlement name
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_ENTITLEMENT_NAME = "evsatix.gateway.guacd.entitlement.name";

    /// <summary>
    /// guacd ipc address
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_IPC_ADDRESS = "evsatix.gateway.guacd.ipc.address";

    /// <summary>
    /// guacd ipc peer
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_IPC_PEER = "evsatix.gateway.guacd.ipc.peer";

    /// <summary>
    /// guacd launch surface
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_LAUNCH_SURFACE = "evsatix.gateway.guacd.launch_surface";

    /// <summary>
    /// guacd listeners count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_LISTENERS_COUNT = "evsatix.gateway.guacd.listeners.count";

    /// <summary>
    /// recording observer identifier
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_OBSERVER_ID = "evsatix.gateway.guacd.observer.id";

    /// <summary>
    /// guacd protocol
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_PROTOCOL = "evsatix.gateway.guacd.protocol";

    /// <summary>
    /// guacd recording enabled
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_ENABLED = "evsatix.gateway.guacd.recording.enabled";

    /// <summary>
    /// guacd recording file
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_FILE = "evsatix.gateway.guacd.recording.file";

    /// <summary>
    /// guacd recording prune reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_PRUNE_REASON = "evsatix.gateway.guacd.recording.prune.reason";

    /// <summary>
    /// guacd recording reconciled count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_RECONCILED_COUNT = "evsatix.gateway.guacd.recording.reconciled.count";

    /// <summary>
    /// guacd recording status
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_STATUS = "evsatix.gateway.guacd.recording.status";

    /// <summary>
    /// recording storage free bytes
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_STORAGE_FREE_BYTES = "evsatix.gateway.guacd.recording.storage.free_bytes";

    /// <summary>
    /// recording storage minimum free bytes
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RECORDING_STORAGE_MIN_FREE_BYTES = "evsatix.gateway.guacd.recording.storage.min_free_bytes";

    /// <summary>
    /// guacd reload reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_RELOAD_REASON = "evsatix.gateway.guacd.reload.reason";

    /// <summary>
    /// recording session duration in ms
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_DURATION_MS = "evsatix.gateway.guacd.session.duration_ms";

    /// <summary>
    /// recording session id
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSION_ID = "evsatix.gateway.guacd.session.id";

    /// <summary>
    /// guacd sessions count
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_SESSIONS_COUNT = "evsatix.gateway.guacd.sessions.count";

    /// <summary>
    /// guacd target host
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TARGET_HOST = "evsatix.gateway.guacd.target.host";

    /// <summary>
    /// guacd target port
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TARGET_PORT = "evsatix.gateway.guacd.target.port";

    /// <summary>
    /// guacd target username
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TARGET_USERNAME = "evsatix.gateway.guacd.target.username";

    /// <summary>
    /// recording termination reason
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TERMINATION_REASON = "evsatix.gateway.guacd.termination.reason";

    /// <summary>
    /// guacd termination trigger
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_TERMINATION_TRIGGER = "evsatix.gateway.guacd.termination.trigger";

    /// <summary>
    /// guacd user dn
    /// </summary>
    public const string EVSATIX_GATEWAY_GUACD_USER_DN = "evsatix.gateway.guacd.user.dn";

    /// <summary>
    /// had client tun ip
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_CLIENT_TUN_IP = "evsatix.gateway.had.client.tun_ip";

    /// <summary>
    /// had connector
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_CONNECTOR = "evsatix.gateway.had.connector";

    /// <summary>
    /// had ipc address
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IPC_ADDRESS = "evsatix.gateway.had.ipc.address";

    /// <summary>
    /// had ipc source
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_IPC_SOURCE = "evsatix.gateway.had.ipc.source";

    /// <summary>
    /// had peer mac
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_PEER_MAC = "evsatix.gateway.had.peer.mac";

    /// <summary>
    /// had reload reason
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_RELOAD_REASON = "evsatix.gateway.had.reload.reason";

    /// <summary>
    /// had subnet
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_SUBNET = "evsatix.gateway.had.subnet";

    /// <summary>
    /// had transmissions
    /// </summary>
    public const string EVSATIX_GATEWAY_HAD_TRANSMISSIONS = "evsatix.gateway.had.transmissions";

    /// <summary>
    /// cache hit
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_CACHE_HIT = "evsatix.gateway.nameresolve.cache.hit";

    /// <summary>
    /// fqdn
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_DNS_FQDN = "evsatix.gateway.nameresolve.dns.fqdn";

    /// <summary>
    /// record type
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_DNS_RECORD_TYPE = "evsatix.gateway.nameresolve.dns.record_type";

    /// <summary>
    /// errors count
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_ERRORS_COUNT = "evsatix.gateway.nameresolve.errors.count";

    /// <summary>
    /// name value
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_NAME_VALUE = "evsatix.gateway.nameresolve.name.value";

    /// <summary>
    /// names count
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_NAMES_COUNT = "evsatix.gateway.nameresolve.names.count";

    /// <summary>
    /// provider
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_PROVIDER = "evsatix.gateway.nameresolve.provider";

    /// <summary>
    /// results count
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_RESULTS_COUNT = "evsatix.gateway.nameresolve.results.count";

    /// <summary>
    /// subscribers count
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_SUBSCRIBERS_COUNT = "evsatix.gateway.nameresolve.subscribers.count";

    /// <summary>
    /// subscription active
    /// </summary>
    public const string EVSATIX_GATEWAY_NAMERESOLVE_SUBSCRIPTION_ACTIVE = "evsatix.gateway.nameresolve.subscription.active";

    /// <summary>
    /// policy condition
    /// </summary>
    public const string EVSATIX_GATEWAY_POLICY_CONDITION = "evsatix.gateway.policy.condition";

    /// <summary>
    /// policy force acl update
    /// </summary>
    public const string EVSATIX_GATEWAY_POLICY_FORCE_ACL_UPDATE = "evsatix.gateway.policy.force_acl_update";

    /// <summary>
    /// policy reason
    /// </summary>
    public const string EVSATIX_GATEWAY_POLICY_REASON = "evsatix.gateway.policy.reason";

    /// <summary>
    /// policy simulate
    /// </summary>
    public const string EVSATIX_GATEWAY_POLICY_SIMULATE = "evsatix.gateway.policy.simulate";

    /// <summary>
    /// policy tokens changed
    /// </summary>
    public const string EVSATIX_GATEWAY_POLICY_TOKENS_CHANGED = "evsatix.gateway.policy.tokens_changed";

    /// <summary>
    /// proxy ip address
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXY_IP_ADDRESS = "evsatix.gateway.proxy_ip.address";

    /// <summary>
    /// proxy ip count
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXY_IP_COUNT = "evsatix.gateway.proxy_ip.count";

    /// <summary>
    /// proxy ip sample
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXY_IP_SAMPLE = "evsatix.gateway.proxy_ip.sample";

    /// <summary>
    /// proxyd backend
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_BACKEND = "evsatix.gateway.proxyd.backend";

    /// <summary>
    /// proxyd bind address
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_BIND_ADDRESS = "evsatix.gateway.proxyd.bind.address";

    /// <summary>
    /// proxyd bind transport
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_BIND_TRANSPORT = "evsatix.gateway.proxyd.bind.transport";

    /// <summary>
    /// proxyd broker enabled
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_BROKER_ENABLED = "evsatix.gateway.proxyd.broker_enabled";

    /// <summary>
    /// proxyd client dn
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_CLIENT_DN = "evsatix.gateway.proxyd.client.dn";

    /// <summary>
    /// proxyd gateway enabled
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_GATEWAY_ENABLED = "evsatix.gateway.proxyd.gateway_enabled";

    /// <summary>
    /// proxyd sampling interval end
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_INTERVAL_END = "evsatix.gateway.proxyd.interval.end";

    /// <summary>
    /// proxyd sampling interval start
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_INTERVAL_START = "evsatix.gateway.proxyd.interval.start";

    /// <summary>
    /// proxyd limit type
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_LIMIT_TYPE = "evsatix.gateway.proxyd.limit_type";

    /// <summary>
    /// proxyd relay limit
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_RELAY_LIMIT = "evsatix.gateway.proxyd.relay.limit";

    /// <summary>
    /// proxyd relay observed
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_RELAY_OBSERVED = "evsatix.gateway.proxyd.relay.observed";

    /// <summary>
    /// proxyd reload reason
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_RELOAD_REASON = "evsatix.gateway.proxyd.reload.reason";

    /// <summary>
    /// proxyd session id
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SESSION_ID = "evsatix.gateway.proxyd.session.id";

    /// <summary>
    /// proxyd setup stage
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SETUP_STAGE = "evsatix.gateway.proxyd.setup_stage";

    /// <summary>
    /// proxyd SPA identifier
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_ID = "evsatix.gateway.proxyd.spa.id";

    /// <summary>
    /// proxyd DNS-stage SPA rejections
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_REJECTIONS_DNS = "evsatix.gateway.proxyd.spa.rejections.dns";

    /// <summary>
    /// proxyd DTLS-stage SPA rejections
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_REJECTIONS_DTLS = "evsatix.gateway.proxyd.spa.rejections.dtls";

    /// <summary>
    /// proxyd TLS decrypt-failure SPA rejections
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_REJECTIONS_TLS_INVALID = "evsatix.gateway.proxyd.spa.rejections.tls_invalid";

    /// <summary>
    /// proxyd TLS policy-denied SPA rejections
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_SPA_REJECTIONS_TLS_UNAUTHORIZED = "evsatix.gateway.proxyd.spa.rejections.tls_unauthorized";

    /// <summary>
    /// proxyd traffic mode
    /// </summary>
    public const string EVSATIX_GATEWAY_PROXYD_TRAFFIC_MODE = "evsatix.gateway.proxyd.traffic_mode";

    /// <summary>
    /// resolution action
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_ACTION = "evsatix.gateway.resolution.action";

    /// <summary>
    /// resolution names
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_NAMES = "evsatix.gateway.resolution.names";

    /// <summary>
    /// resolution names invalid count
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_NAMES_INVALID_COUNT = "evsatix.gateway.resolution.names.invalid_count";

    /// <summary>
    /// resolution names removed
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_NAMES_REMOVED = "evsatix.gateway.resolution.names.removed";

    /// <summary>
    /// resolution names removed count
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_NAMES_REMOVED_COUNT = "evsatix.gateway.resolution.names.removed_count";

    /// <summary>
    /// resolution names resolved count
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_NAMES_RESOLVED_COUNT = "evsatix.gateway.resolution.names.resolved_count";

    /// <summary>
    /// resolution type
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOLUTION_TYPE = "evsatix.gateway.resolution.type";

    /// <summary>
    /// resources list count
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOURCES_LIST_COUNT = "evsatix.gateway.resources.list.count";

    /// <summary>
    /// resources results count
    /// </summary>
    public const string EVSATIX_GATEWAY_RESOURCES_RESULTS_COUNT = "evsatix.gateway.resources.results.count";

    /// <summary>
    /// session id
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSION_ID = "evsatix.gateway.session.id";

    /// <summary>
    /// sessiond app shortcuts
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_APP_SHORTCUTS = "evsatix.gateway.sessiond.app_shortcuts";

    /// <summary>
    /// cached values used
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CACHED_VALUES_USED = "evsatix.gateway.sessiond.cached_values_used";

    /// <summary>
    /// claims token id
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CLAIMS_TOKEN_ID = "evsatix.gateway.sessiond.claims_token_id";

    /// <summary>
    /// connector subnets
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_CONNECTOR_SUBNETS = "evsatix.gateway.sessiond.connector_subnets";

    /// <summary>
    /// device claims
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_DEVICE_CLAIMS = "evsatix.gateway.sessiond.device_claims";

    /// <summary>
    /// entitlement name
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_NAME = "evsatix.gateway.sessiond.entitlement_name";

    /// <summary>
    /// entitlement token available
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_AVAILABLE = "evsatix.gateway.sessiond.entitlement_token_available";

    /// <summary>
    /// entitlement token id
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ENTITLEMENT_TOKEN_ID = "evsatix.gateway.sessiond.entitlement_token_id";

    /// <summary>
    /// error condition names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ERROR_CONDITION_NAMES = "evsatix.gateway.sessiond.error_condition_names";

    /// <summary>
    /// execution ms
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_EXECUTION_MS = "evsatix.gateway.sessiond.execution_ms";

    /// <summary>
    /// expiration time
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_EXPIRATION_TIME = "evsatix.gateway.sessiond.expiration_time";

    /// <summary>
    /// failed condition names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_FAILED_CONDITION_NAMES = "evsatix.gateway.sessiond.failed_condition_names";

    /// <summary>
    /// failed entitlement names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_FAILED_ENTITLEMENT_NAMES = "evsatix.gateway.sessiond.failed_entitlement_names";

    /// <summary>
    /// hostname
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_HOSTNAME = "evsatix.gateway.sessiond.hostname";

    /// <summary>
    /// hosts
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_HOSTS = "evsatix.gateway.sessiond.hosts";

    /// <summary>
    /// icmp types
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ICMP_TYPES = "evsatix.gateway.sessiond.icmp_types";

    /// <summary>
    /// ips
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_IPS = "evsatix.gateway.sessiond.ips";

    /// <summary>
    /// original event type
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_ORIGINAL_EVENT_TYPE = "evsatix.gateway.sessiond.original_event_type";

    /// <summary>
    /// pool v4 ip
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_POOL_V4_IP = "evsatix.gateway.sessiond.pool_v4_ip";

    /// <summary>
    /// pool v6 ip
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_POOL_V6_IP = "evsatix.gateway.sessiond.pool_v6_ip";

    /// <summary>
    /// ports
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_PORTS = "evsatix.gateway.sessiond.ports";

    /// <summary>
    /// protocol
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_PROTOCOL = "evsatix.gateway.sessiond.protocol";

    /// <summary>
    /// reason
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REASON = "evsatix.gateway.sessiond.reason";

    /// <summary>
    /// remedy condition names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REMEDY_CONDITION_NAMES = "evsatix.gateway.sessiond.remedy_condition_names";

    /// <summary>
    /// remedy logic
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REMEDY_LOGIC = "evsatix.gateway.sessiond.remedy_logic";

    /// <summary>
    /// remedy types
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_REMEDY_TYPES = "evsatix.gateway.sessiond.remedy_types";

    /// <summary>
    /// scheduled evaluation times
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SCHEDULED_EVALUATION_TIMES = "evsatix.gateway.sessiond.scheduled_evaluation_times";

    /// <summary>
    /// script log
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SCRIPT_LOG = "evsatix.gateway.sessiond.script_log";

    /// <summary>
    /// session id
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SESSION_ID = "evsatix.gateway.sessiond.session_id";

    /// <summary>
    /// successful condition names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SUCCESSFUL_CONDITION_NAMES = "evsatix.gateway.sessiond.successful_condition_names";

    /// <summary>
    /// successful entitlement names
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SUCCESSFUL_ENTITLEMENT_NAMES = "evsatix.gateway.sessiond.successful_entitlement_names";

    /// <summary>
    /// system claims
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_SYSTEM_CLAIMS = "evsatix.gateway.sessiond.system_claims";

    /// <summary>
    /// unreachable sites
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_UNREACHABLE_SITES = "evsatix.gateway.sessiond.unreachable_sites";

    /// <summary>
    /// url
    /// </summary>
    public const string EVSATIX_GATEWAY_SESSIOND_URL = "evsatix.gateway.sessiond.url";

    /// <summary>
    /// sign key
    /// </summary>
    public const string EVSATIX_GATEWAY_SIGN_KEY = "evsatix.gateway.sign_key";

    /// <summary>
    /// spa id
    /// </summary>
    public const string EVSATIX_GATEWAY_SPA_ID = "evsatix.gateway.spa.id";

    /// <summary>
    /// tls alert code
    /// </summary>
    public const string EVSATIX_GATEWAY_TLS_ALERT_CODE = "evsatix.gateway.tls.alert.code";

    /// <summary>
    /// tls alert description
    /// </summary>
    public const string EVSATIX_GATEWAY_TLS_ALERT_DESCRIPTION = "evsatix.gateway.tls.alert.description";

    /// <summary>
    /// tls alert direction
    /// </summary>
    public const string EVSATIX_GATEWAY_TLS_ALERT_DIRECTION = "evsatix.gateway.tls.alert.direction";

    /// <summary>
    /// token dn
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_DN = "evsatix.gateway.token.dn";

    /// <summary>
    /// token expired
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_EXPIRED = "evsatix.gateway.token.expired";

    /// <summary>
    /// token hash
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_HASH = "evsatix.gateway.token.hash";

    /// <summary>
    /// token issued
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_ISSUED = "evsatix.gateway.token.issued";

    /// <summary>
    /// claims token id
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_MATCH_CLAIMS_TOKEN_ID = "evsatix.gateway.token.match.claims_token_id";

    /// <summary>
    /// token dn
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_MATCH_DN = "evsatix.gateway.token.match.dn";

    /// <summary>
    /// site id
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_MATCH_SITE_ID = "evsatix.gateway.token.match.site_id";

    /// <summary>
    /// token type
    /// </summary>
    public const string EVSATIX_GATEWAY_TOKEN_TYPE = "evsatix.gateway.token.type";

    /// <summary>
    /// traffic mode
    /// </summary>
    public const string EVSATIX_GATEWAY_TRAFFIC_MODE = "evsatix.gateway.traffic_mode";

    /// <summary>
    /// vpnd bind address
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_BIND_ADDRESS = "evsatix.gateway.vpnd.bind.address";

    /// <summary>
    /// vpnd bind transport
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_BIND_TRANSPORT = "evsatix.gateway.vpnd.bind.transport";

    /// <summary>
    /// vpnd connection broker enabled
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_CONNECTION_BROKER_ENABLED = "evsatix.gateway.vpnd.connection_broker_enabled";

    /// <summary>
    /// firewall allow count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_FIREWALL_ALLOWED = "evsatix.gateway.vpnd.firewall.allowed";

    /// <summary>
    /// firewall block count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_FIREWALL_BLOCKED = "evsatix.gateway.vpnd.firewall.blocked";

    /// <summary>
    /// firewall reported count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_FIREWALL_REPORTED = "evsatix.gateway.vpnd.firewall.reported";

    /// <summary>
    /// firewall suppressed count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_FIREWALL_SUPPRESSED = "evsatix.gateway.vpnd.firewall.suppressed";

    /// <summary>
    /// gonamed resubscribed count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_GONAMED_RESUBSCRIBED_COUNT = "evsatix.gateway.vpnd.gonamed.resubscribed_count";

    /// <summary>
    /// missed heartbeat count
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_HEARTBEAT_MISSED = "evsatix.gateway.vpnd.heartbeat.missed";

    /// <summary>
    /// vpnd sampling interval end
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_INTERVAL_END = "evsatix.gateway.vpnd.interval.end";

    /// <summary>
    /// vpnd sampling interval start
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_INTERVAL_START = "evsatix.gateway.vpnd.interval.start";

    /// <summary>
    /// access action
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ACTION = "evsatix.gateway.vpnd.ip_access.action";

    /// <summary>
    /// acl action id
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ACTION_ID = "evsatix.gateway.vpnd.ip_access.action_id";

    /// <summary>
    /// connection type
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_CONNECTION_TYPE = "evsatix.gateway.vpnd.ip_access.connection_type";

    /// <summary>
    /// destination ip
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DESTINATION_IP = "evsatix.gateway.vpnd.ip_access.destination_ip";

    /// <summary>
    /// destination hostname or domain name
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DESTINATION_NAME = "evsatix.gateway.vpnd.ip_access.destination_name";

    /// <summary>
    /// destination port
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DESTINATION_PORT = "evsatix.gateway.vpnd.ip_access.destination_port";

    /// <summary>
    /// direction
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DIRECTION = "evsatix.gateway.vpnd.ip_access.direction";

    /// <summary>
    /// distinguished name
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DISTINGUISHED_NAME = "evsatix.gateway.vpnd.ip_access.distinguished_name";

    /// <summary>
    /// drop reason
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_DROP_REASON = "evsatix.gateway.vpnd.ip_access.drop_reason";

    /// <summary>
    /// entitlement id
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ENTITLEMENT_ID = "evsatix.gateway.vpnd.ip_access.entitlement_id";

    /// <summary>
    /// entitlement token id
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ENTITLEMENT_TOKEN_ID = "evsatix.gateway.vpnd.ip_access.entitlement_token_id";

    /// <summary>
    /// icmp code
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ICMP_CODE = "evsatix.gateway.vpnd.ip_access.icmp_code";

    /// <summary>
    /// icmp type
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_ICMP_TYPE = "evsatix.gateway.vpnd.ip_access.icmp_type";

    /// <summary>
    /// identifier
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_IDENTIFIER = "evsatix.gateway.vpnd.ip_access.identifier";

    /// <summary>
    /// packet size
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_PACKET_SIZE = "evsatix.gateway.vpnd.ip_access.packet_size";

    /// <summary>
    /// port range
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_PORT_RANGE = "evsatix.gateway.vpnd.ip_access.port_range";

    /// <summary>
    /// protocol
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_PROTOCOL = "evsatix.gateway.vpnd.ip_access.protocol";

    /// <summary>
    /// rule name
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_RULE_NAME = "evsatix.gateway.vpnd.ip_access.rule_name";

    /// <summary>
    /// rule subnet
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_RULE_SUBNET = "evsatix.gateway.vpnd.ip_access.rule_subnet";

    /// <summary>
    /// sequence number
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_SEQ_NO = "evsatix.gateway.vpnd.ip_access.seq_no";

    /// <summary>
    /// source ip
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_SOURCE_IP = "evsatix.gateway.vpnd.ip_access.source_ip";

    /// <summary>
    /// source port
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_SOURCE_PORT = "evsatix.gateway.vpnd.ip_access.source_port";

    /// <summary>
    /// suppressed packets
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_IP_ACCESS_SUPPRESSED_PACKETS = "evsatix.gateway.vpnd.ip_access.suppressed_packets";

    /// <summary>
    /// listener mode
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_LISTENER_MODE = "evsatix.gateway.vpnd.listener.mode";

    /// <summary>
    /// provided id
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_PROVIDED_ID = "evsatix.gateway.vpnd.provided_id";

    /// <summary>
    /// registration stage
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_REGISTRATION_STAGE = "evsatix.gateway.vpnd.registration.stage";

    /// <summary>
    /// vpnd reload reason
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_RELOAD_REASON = "evsatix.gateway.vpnd.reload.reason";

    /// <summary>
    /// setup stage
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_SETUP_STAGE = "evsatix.gateway.vpnd.setup_stage";

    /// <summary>
    /// stall duration in milliseconds
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_STALL_DURATION_MS = "evsatix.gateway.vpnd.stall.duration_ms";

    /// <summary>
    /// stall state
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_STALL_STATE = "evsatix.gateway.vpnd.stall.state";

    /// <summary>
    /// tun setup stage
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUN_SETUP_STAGE = "evsatix.gateway.vpnd.tun.setup_stage";

    /// <summary>
    /// tunnel close reason
    /// </summary>
    public const string EVSATIX_GATEWAY_VPND_TUNNEL_CLOSE_REASON = "evsatix.gateway.vpnd.tunnel.close_reason";

    /// <summary>
    /// verify depth
    /// </summary>
    public const string EVSATIX_GATEWAY_X509_VERIFY_DEPTH = "evsatix.gateway.x509.verify.depth";

    /// <summary>
    /// verify error code
    /// </summary>
    public const string EVSATIX_GATEWAY_X509_VERIFY_ERROR_CODE = "evsatix.gateway.x509.verify.error_code";

    public static class EvsatixGatewayFailoverTriggerValues
    {
        /// <summary>
        /// Gratuitous ARP
        /// </summary>
        public const string GARP = "garp";

        /// <summary>
        /// Unsolicited Neighbor Advertisement
        /// </summary>
        public const string UNSOLICITED_NA = "unsolicited_na";
    }

    public static class EvsatixGatewayGonamedReloadReasonValues
    {
        /// <summary>
        /// SIGHUP
        /// </summary>
        public const string SIGHUP = "sighup";

        /// <summary>
        /// DNS resolver set changed externally
        /// </summary>
        public const string RESOLVERS_CHANGED = "resolvers_changed";
    }

    public static class EvsatixGatewayGuacdAdminOutcomeValues
    {
        /// <summary>
        /// OK
        /// </summary>
        public const string OK = "ok";

        /// <summary>
        /// Forbidden
        /// </summary>
        public const string FORBIDDEN = "forbidden";

        /// <summary>
        /// Not found
        /// </summary>
        public const string NOT_FOUND = "not_found";

        /// <summary>
        /// Failed
        /// </summary>
        public const string FAILED = "failed";
    }

    public static class EvsatixGatewayGuacdBackendHealthValues
    {
        /// <summary>
        /// Healthy
        /// </summary>
        public const string HEALTHY = "healthy";

        /// <summary>
        /// Warning
        /// </summary>
        public const string WARNING = "warning";
    }

    public static class EvsatixGatewayGuacdBackendStageValues
    {
        /// <summary>
        /// Dial
        /// </summary>
        public const string DIAL = "dial";

        /// <summary>
        /// Select
        /// </summary>
        public const string SELECT = "select";

        /// <summary>
        /// Connect
        /// </summary>
        public const string CONNECT = "connect";

        /// <summary>
        /// Ready
        /// </summary>
        public const string READY = "ready";
    }

    public static class EvsatixGatewayGuacdCredentialInjectionValues
    {
        /// <summary>
        /// None
        /// </summary>
        public const string NONE = "none";

        /// <summary>
        /// Injected
        /// </summary>
        public const string INJECTED = "injected";

        /// <summary>
        /// Missing
        /// </summary>
        public const string MISSING = "missing";
    }

    public static class EvsatixGatewayGuacdDenyReasonValues
    {
        /// <summary>
        /// ACL permitted no protocol
        /// </summary>
        public const string ACL_NO_MATCH = "acl_no_match";

        /// <summary>
        /// Recording unavailable
        /// </summary>
        public const string RECORDING_UNAVAILABLE = "recording_unavailable";

        /// <summary>
        /// Credential unavailable
        /// </summary>
        public const string CREDENTIAL_UNAVAILABLE = "credential_unavailable";
    }

    public static class EvsatixGatewayGuacdIpcPeerValues
    {
        /// <summary>
        /// Session manager
        /// </summary>
        public const string SESSIOND = "sessiond";

        /// <summary>
        /// Name resolver
        /// </summary>
        public const string GONAMED = "gonamed";
    }

    public static class EvsatixGatewayGuacdLaunchSurfaceValues
    {
        /// <summary>
        /// SDP device
        /// </summary>
        public const string SDP_CLIENT = "sdp-client";

        /// <summary>
        /// Browser
        /// </summary>
        public const string PORTAL = "portal";
    }

    public static class EvsatixGatewayGuacdProtocolValues
    {
        /// <summary>
        /// SSH protocol
        /// </summary>
        public const string SSH = "ssh";

        /// <summary>
        /// Remote Desktop Protocol
        /// </summary>
        public const string RDP = "rdp";
    }

    public static class EvsatixGatewayGuacdRecordingPruneReasonValues
    {
        /// <summary>
        /// Retention expired
        /// </summary>
        public const string RETENTION = "retention";

        /// <summary>
        /// Export retention expired
        /// </summary>
        public const string EXPORT_RETENTION = "export_retention";
    }

    public static class EvsatixGatewayGuacdRecordingStatusValues
    {
        /// <summary>
        /// Complete
        /// </summary>
        public const string COMPLETE = "complete";

        /// <summary>
        /// Terminated
        /// </summary>
        public const string TERMINATED = "terminated";

        /// <summary>
        /// Failed
        /// </summary>
        public const string FAILED = "failed";
    }

    public static class EvsatixGatewayGuacdReloadReasonValues
    {
        /// <summary>
        /// SIGHUP
        /// </summary>
        public const string SIGHUP = "sighup";
    }

    public static class EvsatixGatewayGuacdTerminationTriggerValues
    {
        /// <summary>
        /// Supervisor
        /// </summary>
        public const string SUPERVISOR = "supervisor";

        /// <summary>
        /// Storage exhausted
        /// </summary>
        public const string STORAGE = "storage";

        /// <summary>
        /// Replaced
        /// </summary>
        public const string REPLACED = "replaced";

        /// <summary>
        /// Upgrade failed
        /// </summary>
        public const string UPGRADE_FAILED = "upgrade_failed";

        /// <summary>
        /// Revoked
        /// </summary>
        public const string REVOKED = "revoked";

        /// <summary>
        /// Maximum duration
        /// </summary>
        public const string MAX_DURATION = "max_duration";

        /// <summary>
        /// Logged out
        /// </summary>
        public const string LOGGED_OUT = "logged_out";

        /// <summary>
        /// Roamed
        /// </summary>
        public const string ROAMED = "roamed";

        /// <summary>
        /// Token expired
        /// </summary>
        public const string TOKEN_EXPIRED = "token_expired";

        /// <summary>
        /// Admin removed
        /// </summary>
        public const string ADMIN_REMOVED = "admin_removed";

        /// <summary>
        /// Session manager disconnected
        /// </summary>
        public const string SESSION_MANAGER_DISCONNECTED = "session_manager_disconnected";
    }

    public static class EvsatixGatewayHadReloadReasonValues
    {
        /// <summary>
        /// SIGHUP
        /// </summary>
        public const string SIGHUP = "sighup";

        /// <summary>
        /// IPC shutdown
        /// </summary>
        public const string IPC_SHUTDOWN = "ipc_shutdown";
    }

    public static class EvsatixGatewayNameresolveDnsRecordTypeValues
    {
        /// <summary>
        /// IPv4 A record
        /// </summary>
        public const string A = "A";

        /// <summary>
        /// IPv6 AAAA record
        /// </summary>
        public const string AAAA = "AAAA";
    }

    public static class EvsatixGatewayNameresolveProviderValues
    {
        /// <summary>
        /// DNS
        /// </summary>
        public const string DNS = "dns";

        /// <summary>
        /// AWS
        /// </summary>
        public const string AWS = "aws";

        /// <summary>
        /// Azure
        /// </summary>
        public const string AZURE = "azure";

        /// <summary>
        /// GCP
        /// </summary>
        public const string GCP = "gcp";

        /// <summary>
        /// VMware
        /// </summary>
        public const string VMWARE = "esx";

        /// <summary>
        /// Illumio
        /// </summary>
        public const string ILLUMIO = "illumio";

        /// <summary>
        /// ColorTokens
        /// </summary>
        public const string COLORTOKENS = "colortokens";

        /// <summary>
        /// Bogus provider
        /// </summary>
        public const string BOGUS = "bogus";
    }

    public static class EvsatixGatewayProxydBackendValues
    {
        /// <summary>
        /// VPN controller
        /// </summary>
        public const string VPND = "vpnd";

        /// <summary>
        /// Web proxy
        /// </summary>
        public const string NGINX = "nginx";

        /// <summary>
        /// Signal
        /// </summary>
        public const string SIGNAL = "signal";
    }

    public static class EvsatixGatewayProxydBindTransportValues
    {
        /// <summary>
        /// TCP
        /// </summary>
        public const string TCP = "tcp";

        /// <summary>
        /// UDP
        /// </summary>
        public const string UDP = "udp";

        /// <summary>
        /// Unix socket
        /// </summary>
        public const string UNIX = "unix";

        /// <summary>
        /// QUIC
        /// </summary>
        public const string QUIC = "quic";
    }

    public static class EvsatixGatewayProxydLimitTypeValues
    {
        /// <summary>
        /// Throughput limit
        /// </summary>
        public const string THROUGHPUT = "throughput";

        /// <summary>
        /// Session limit
        /// </summary>
        public const string SESSIONS = "sessions";
    }

    public static class EvsatixGatewayProxydReloadReasonValues
    {
        /// <summary>
        /// SIGHUP
        /// </summary>
        public const string SIGHUP = "sighup";
    }

    public static class EvsatixGatewayProxydSetupStageValues
    {
        /// <summary>
        /// Server context
        /// </summary>
        public const string SERVER_CONTEXT = "server_context";

        /// <summary>
        /// Keys
        /// </summary>
        public const string KEYS = "keys";
    }

    public static class EvsatixGatewayProxydTrafficModeValues
    {
        /// <summary>
        /// Direct
        /// </summary>
        public const string DIRECT = "Direct";

        /// <summary>
        /// Direct via NAT Traversal
        /// </summary>
        public const string DIRECT_VIA_NATT = "Direct via NAT Traversal";

        /// <summary>
        /// Relay
        /// </summary>
        public const string RELAY = "Relay";
    }

    public static class EvsatixGatewayResolutionTypeValues
    {
        /// <summary>
        /// Client DNS request
        /// </summary>
        public const string CLIENT_DNS = "client_dns";

        /// <summary>
        /// Resource name resolution
        /// </summary>
        public const string RESOURCE_NAME = "resource_name";
    }

    public static class EvsatixGatewayTlsAlertDirectionValues
    {
        /// <summary>
        /// TX
        /// </summary>
        public const string TX = "tx";

        /// <summary>
        /// RX
        /// </summary>
        public const string RX = "rx";
    }

    public static class EvsatixGatewayTokenTypeValues
    {
        /// <summary>
        /// Device claims
        /// </summary>
        public const string CLAIMS = "claims";

        /// <summary>
        /// Entitlement token
        /// </summary>
        public const string ENTITLEMENT = "entitlement";
    }

    public static class EvsatixGatewayTrafficModeValues
    {
        /// <summary>
        /// Direct connection
        /// </summary>
        public const string DIRECT = "direct";

        /// <summary>
        /// NAT traversal
        /// </summary>
        public const string DIRECT_VIA_NATT = "direct-via-natt";

        /// <summary>
        /// Relay connection
        /// </summary>
        public const string RELAY = "relay";

        /// <summary>
        /// Unknown
        /// </summary>
        public const string UNKNOWN = "unknown";
    }

    public static class EvsatixGatewayVpndBindTransportValues
    {
        /// <summary>
        /// TCP
        /// </summary>
        public const string TCP = "tcp";

        /// <summary>
        /// UDP
        /// </summary>
        public const string UDP = "udp";

        /// <summary>
        /// Unix socket
        /// </summary>
        public const string UNIX = "unix";

        /// <summary>
        /// QUIC
        /// </summary>
        public const string QUIC = "quic";
    }

    public static class EvsatixGatewayVpndIpAccessConnectionTypeValues
    {
        /// <summary>
        /// New connection
        /// </summary>
        public const string NEW = "new";

        /// <summary>
        /// Existing connection
        /// </summary>
        public const string ESTABLISHED = "established";
    }

    public static class EvsatixGatewayVpndIpAccessDirectionValues
    {
        /// <summary>
        /// Up
        /// </summary>
        public const string UP = "up";

        /// <summary>
        /// Down
        /// </summary>
        public const string DOWN = "down";
    }

    public static class EvsatixGatewayVpndListenerModeValues
    {
        /// <summary>
        /// Unix domain socket
        /// </summary>
        public const string UNIX = "unix";

        /// <summary>
        /// IP sockets
        /// </summary>
        public const string IP = "ip";
    }

    public static class EvsatixGatewayVpndRegistrationStageValues
    {
        /// <summary>
        /// Distinguished name extraction
        /// </summary>
        public const string DN_EXTRACT = "dn_extract";

        /// <summary>
        /// Public key policy
        /// </summary>
        public const string PUBLIC_KEY_POLICY = "public_key_policy";

        /// <summary>
        /// Certificate
        /// </summary>
        public const string CERTIFICATE = "certificate";

        /// <summary>
        /// Session manager
        /// </summary>
        public const string SESSIOND = "sessiond";
    }

    public static class EvsatixGatewayVpndReloadReasonValues
    {
        /// <summary>
        /// SIGHUP
        /// </summary>
        public const string SIGHUP = "sighup";
    }

    public static class EvsatixGatewayVpndSetupStageValues
    {
        /// <summary>
        /// TLS context
        /// </summary>
        public const string SSL_CTX = "ssl_ctx";

        /// <summary>
        /// Certificate
        /// </summary>
        public const string CERTIFICATE = "certificate";

        /// <summary>
        /// Private key
        /// </summary>
        public const string PRIVATE_KEY = "private_key";

        /// <summary>
        /// Certificate revocation list
        /// </summary>
        public const string CRL = "crl";
    }

    public static class EvsatixGatewayVpndStallStateValues
    {
        /// <summary>
        /// Stall onset detected
        /// </summary>
        public const string STALLED = "stalled";

        /// <summary>
        /// Packet flow resumed
        /// </summary>
        public const string CLEARED = "cleared";
    }

    public static class EvsatixGatewayVpndTunSetupStageValues
    {
        /// <summary>
        /// Create
        /// </summary>
        public const string CREATE = "create";

        /// <summary>
        /// Update
        /// </summary>
        public const string UPDATE = "update";

        /// <summary>
        /// Firewall
        /// </summary>
        public const string FIREWALL = "firewall";
    }

    public static class EvsatixGatewayVpndTunnelCloseReasonValues
    {
        /// <summary>
        /// Closed by client
        /// </summary>
        public const string CLOSED_BY_CLIENT = "closed-by-client";

        /// <summary>
        /// Session removed
        /// </summary>
        public const string SESSION_REMOVED = "session-removed";

        /// <summary>
        /// Stale
        /// </summary>
        public const string STALE = "stale";

        /// <summary>
        /// Error
        /// </summary>
        public const string ERROR = "error";
    }
}
