/*
 * Builds the set of device claims sent with a client: it starts from the provider's custom claims,
 * merges environment-variable claims for service client types, then awaits a fixed series of
 * system facts and adds each under its own key. On-demand claims are resolved by matching a
 * command string to a provider call; any exception there is logged and turned into null. Renewal
 * discards the old token's claims and collects everything again, carrying over only the keys
 * listed in MigrateKeys. The network helpers enumerate interfaces for IP and MAC addresses and
 * fall back to partial or empty lists when the operating system reports a
 * NetworkInformationException.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        /// <summary>
        /// True for exactly three runtime service types; GetSystemClaimsAsync uses it to decide
        /// whether environment-variable claims are merged in.
        /// </summary>
        public static bool IsServiceType(this ClientType clientType)
        {
            return  clientType == ClientType.RuntimeLocalService 
                 || clientType == ClientType.RuntimeSystemService 
                 || clientType == ClientType.RuntimePrivilegedSystemService;
        }

        /// <summary>
        /// Claims are added in a fixed order: custom claims first, then environment claims, then
        /// the built-in facts. Only the DNS suffix lookup is wrapped in a catch, so if it throws
        /// that claim is simply absent. An exception from any other provider call propagates to the
        /// caller and no dictionary is returned.
        /// </summary>
        public static async Task<ComparableDictionary> GetSystemClaimsAsync( this ISystemInformationProvider systemInformationProvider, ClientType clientType )
        {
            const string nameAdminClaim = "isUserAdmin";
            const string nameClientVersion = "clientVersion";
            const string nameOs = "os";
            const string nameLocale = "language";
            const string nameFirewallEnabled = "isFirewallEnabled";
            const string nameMacAddresses = "macAddresses";
            const string nameDnsSuffixes = "dnsSuffixes";
            const string nameClientIps = "clientIPs";
            const string nameMultiUser = "isMultiUser";
            const string nameIsAlwaysOn = "isAlwaysOn";
            const string nameClientType = "clientType";
            const string nameDeviceSerial = "deviceSerial";

            // Add client provided custom claims
            var deviceClaims = await systemInformationProvider.GetCustomClaimsAsync().ConfigureAwait(false);

            // Add claims via environment variables
            if (clientType.IsServiceType())
            {
                // Environment claims are added before any built-in claim and only for service
                // client types; for other types they are ignored even if the variables are set.
                foreach (var claim in GetEnvironmentVariableClaims())
                {
                    deviceClaims.Add(claim.Key, claim.Value);
                }
            }

            var isAdmin = await systemInformationProvider.IsAdminAsync().ConfigureAwait(false);
            deviceClaims.Add(nameAdminClaim, isAdmin);
            
            var clientVersion = await systemInformationProvider.GetClientVersionAsync().ConfigureAwait(false);
            deviceClaims.Add(nameClientVersion, clientVersion);
            
            var os = systemInformationProvider.OsInformation;
            deviceClaims.Add(nameOs, os);
            
            var language = await systemInformationProvider.GetLocaleAsync().ConfigureAwait(false);
            deviceClaims.Add(nameLocale, language);

            var isFirewallEnabled = await systemInformationProvider.IsFirewallEnabledAsync().ConfigureAwait(false);
            deviceClaims.Add(nameFirewallEnabled, isFirewallEnabled);

            var macAddresses = await systemInformationProvider.GetFilteredMacAddressesAsync().ConfigureAwait(false);
            deviceClaims.Add(nameMacAddresses, macAddresses);

            try
            {
                // The suffix result is wrapped in a ComparableList, matching the list type used
                // for the IP claim.
                var dnsSuffixList = new ComparableList(await systemInformationProvider.GetFilteredDnsSuffixesAsync().ConfigureAwait(false));
                deviceClaims.Add(nameDnsSuffixes, dnsSuffixList);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to collect DNS suffixes: {ex.Message}");
            }

            deviceClaims.Add(nameMultiUser, await systemInformationProvider.IsMultiUserAsync().ConfigureAwait(false));
            deviceClaims.Add(nameIsAlwaysOn, await systemInformationProvider.IsAlwaysOnAsync().ConfigureAwait(false));

            // new is only done for compatibility reasons, in newer clients, the terminal token is requested
            // in those cases we held our horses until the cloud verifier reported back the client IP together 
            // with the token response. This way we dont need to access the client IP address any longer
            var clientIps = clientType is ClientType.Portal or ClientType.Portal2 ? new ComparableList() : GetClientIps();
            // Portal clients get an empty list rather than no entry, so the clientIPs key is
            // present for every client type.
            deviceClaims.Add(nameClientIps, clientIps);
            // The enum name is lowercased, so ClientType.RuntimeLocalService is sent as
            // "runtimelocalservice".
            deviceClaims.Add(nameClientType, clientType.ToString().ToLower());

            // This is a cloud claim, not a client one. Should not exist in TS tokens.
            var currentUser = await systemInformationProvider.GetCurrentUserAsync().ConfigureAwait(false);
            // The key comes from the public CurrentUser field. A null or empty user adds no claim
            // at all, rather than an empty value.
            if (!string.IsNullOrEmpty(currentUser))
            {
                deviceClaims.Add(CurrentUser, currentUser);
            }

            var deviceSerial = await systemInformationProvider.GetDeviceSerialAsync().ConfigureAwait(false);
            // Null, empty and whitespace-only serials add no claim; otherwise surrounding spaces
            // are trimmed, so "  AB12 " is stored as "AB12".
            if (!string.IsNullOrWhiteSpace(deviceSerial))
            {
                // Normalize value at the source so it is consistent everywhere
                deviceClaims.Add(nameDeviceSerial, deviceSerial.Trim());
            }

            return new ComparableDictionary(deviceClaims);
        }

        /// <summary>
        /// "processList" and "serviceList" need no parameters and are checked first. Every other
        /// command needs Parameters to be non-null, otherwise the result is null. An unrecognised
        /// command also falls through to null. Any exception while reading the value is logged
        /// under the claim name, and null is returned in its place.
        /// </summary>
        public static async Task<object?> GetOnDemandClaimValueAsync(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                if (onDemandClaim.Command == "processList")
                {
                    // Duplicate process names are removed in first-seen order, so [a, b, a]
                    // becomes [a, b].
                    return new ComparableList((await onDemandClaimProvider.ProcessListAsync().ConfigureAwait(false)).Distinct().ToList());
                }
                if (onDemandClaim.Command == "serviceList")
                {
                    return onDemandClaimProvider.ServiceList();
                }

                var parameters = onDemandClaim.Parameters;
                if (parameters == null)
                {
                    return null;
                }

                // Commands are matched by exact, case-sensitive string comparison. File commands
                // read the "path" parameter, and process and service commands read "name".
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(parameters["path"]);
                    case "processRunning":
                        return await onDemandClaimProvider.ProcessRunningAsync(parameters["name"]).ConfigureAwait(false);
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(parameters["name"]);
                    case "regExists":
                        return onDemandClaimProvider.RegExists(parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(parameters["path"]);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// The new token gets freshly collected system claims first. After that, each key in
        /// MigrateKeys is copied from the old token's Plain dictionary, but only when present
        /// there. For example, if the old token holds "reason" and "foo", only "reason" survives
        /// the renewal.
        /// </summary>
        public static async Task<DeviceClaimsToken> RenewAndMigrateClaimsAsync( this ISystemInformationProvider systemInformationProvider, DeviceClaimsToken oldToken, ClientType clientType )
        {
            var returnVal = new DeviceClaimsToken();
            // Since we collect everything as new, claims availabe in PC SDK only will be lost
            var systemClaims = await systemInformationProvider.GetSystemClaimsAsync( clientType ).ConfigureAwait(false);
            returnVal.AddClaims( systemClaims );

            foreach (var key in MigrateKeys){
                if (oldToken.Plain.TryGetValue(key, out var value)){
                    returnVal.AddClaim(key, value);
                }
            }
            
            return returnVal;
        }

        /// <summary>
        /// Uses only interfaces that are Up and whose lowercased name does not contain "teredo". It
        /// skips IPv6 link-local, loopback and 169.254.x.x addresses and removes duplicates.
        /// Addresses gathered before a NetworkInformationException are still returned.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            var ips = new List<string>();
            try
            {
                var allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var ni in allNetworkInterfaces.Where(i => i.OperationalStatus == OperationalStatus.Up && !i.Name.ToLower().Contains("teredo")))
                {
                    ips.AddRange(ni.GetIPProperties().UnicastAddresses.Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal
                                                                                       && !IPAddress.IsLoopback(ipInfo.Address)
                                                                                       && !ipInfo.Address.ToString().StartsWith("169.254.")
                    ).Select(ipInfo => ipInfo.Address.ToString()));
                }
            }
            catch (NetworkInformationException ex)
            {
                Log.Warn($"Unable to get client IPs for device claims: {ex.GetMessage()}");
            }

            return new ComparableList(ips.Distinct().ToList());
        }

        /// <summary>
        /// When a delegate is given and returns a sequence, that sequence replaces the system
        /// interface list. Interfaces with an empty physical address or of loopback type are
        /// dropped. The rest are ordered by Id, so the list order is stable between calls, and
        /// duplicates are removed. An exception yields an empty list.
        /// </summary>
        public static ComparableList GetMacAddresses(Func<IEnumerable<NetworkInterface>>? getNetworkFilters = null)
        {
            try
            {
                var networkInterfaces = getNetworkFilters?.Invoke() ?? NetworkInterface.GetAllNetworkInterfaces();

                return new ComparableList(networkInterfaces
                                          .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                          .OrderBy(nic => nic.Id)
                                          .Select(nic => nic.GetPhysicalAddress().ToString())
                                          .Distinct()
                                          .ToList());
            }
            catch (NetworkInformationException ex)
            {
                Log.Warn($"Unable to collect Mac address for device claims: {ex.GetMessage()}");
            }

            return new ComparableList();
        }


        /// <summary>
        /// Only environment variables whose names start with this prefix become claims; the prefix
        /// is stripped before the claim name is built.
        /// </summary>
        public static string ClaimPrefix = "EVSATIX_CLAIM_";
        public static string CurrentUser = "currentUser";

        /// <summary>
        /// Title-casing uses the current culture. Because underscores become spaces that are later
        /// removed, COST_CENTER and COST__CENTER both become "costCenter". Two variables that map
        /// to the same name make Dictionary.Add throw.
        /// </summary>
        public static IDictionary<string, string> GetEnvironmentVariableClaims()
        {
            var textInfo = CultureInfo.CurrentCulture.TextInfo;

            var result = new Dictionary<string, string>();
            var envVariables = Environment.GetEnvironmentVariables();
            foreach (string envKey in envVariables.Keys)
            {
                if (envKey.StartsWith(ClaimPrefix))
                {
                    // Example: EVSATIX_CLAIM_COST_CENTER becomes "cost center", then "CostCenter",
                    // then "costCenter".
                    var claimNameWithoutPrefix = envKey.Substring(ClaimPrefix.Length).ToLower().Replace("_", " ");
                    var claimNameCapitalized = textInfo.ToTitleCase(claimNameWithoutPrefix).Replace(" ", "");
                    // A variable named exactly EVSATIX_CLAIM_ gives an empty name and throws at
                    // index 0.
                    var claimNameWithPrefix = claimNameCapitalized[0].ToString().ToLower() + claimNameCapitalized.Substring(1);
                    // The value is read again from the environment by its full variable name.
                    result.Add(claimNameWithPrefix, Environment.GetEnvironmentVariable(envKey));
                }
            }

            return result;
        }

        /// <summary>
        /// Capacity 1 matches the single key; add any other claim key that must survive
        /// RenewAndMigrateClaimsAsync to this list.
        /// </summary>
        private static readonly List<string> MigrateKeys = new (1)
        {
            "reason"
        };
    }
}
