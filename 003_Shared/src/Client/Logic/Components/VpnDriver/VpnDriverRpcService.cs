/*
 * Exposes the JSON-RPC methods that the VPN driver calls on this side, each under the name in its
 * attribute, and hands every call to the matching VpnDriverCommunication handler. The methods do
 * no work of their own beyond a cast, argument unpacking and a pause/resume flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverRpcService
    {
        private VpnDriverCommunication vpnDriverCommunication;

        public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
        {
            this.vpnDriverCommunication = vpnDriverCommunication;
        }

        [JsonRpcMethod("error")]
        public void Error(int code, string message) => vpnDriverCommunication.HandleError((VpnErrorCode)code, message);

        [JsonRpcMethod("status")]
        public void Status(string id, Dictionary<string, SiteStatus> sites, string? ip4 = null, string? ip6 = null)
            => vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);

        [JsonRpcMethod("log")]
        public void Log(string message) => vpnDriverCommunication.HandleOnLogDelegate(message);

        /// <summary>
        /// The whole params object is deserialized into one contract, whose fields are then passed
        /// to the handler one by one.
        /// </summary>
        [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
        public void SendToMessage(VpnSendToContract contract) =>
            vpnDriverCommunication.HandleOnSendToMessage(contract.id, contract.siteId, contract.message);

        [JsonRpcMethod("send-to-error")]
        public void SendToError(string id, string siteId) => vpnDriverCommunication.HandleOnSendToError(id, siteId);

        /// <summary>
        /// Pause and resume share one handler, told apart by the flag: true for pause, false for
        /// resume.
        /// </summary>
        [JsonRpcMethod("pause")]
        public void Pause() => vpnDriverCommunication.HandlePauseResume(true);

        [JsonRpcMethod("resume")]
        public void Resume() => vpnDriverCommunication.HandlePauseResume(false);

        [JsonRpcMethod("network-idle-status")]
        public void NetworkIdleStatus(uint idle) => vpnDriverCommunication.HandleNetworkIdleStatus(idle);

        // The driver calls this as the first RPC call to indicate that it is alive.
        // This is the first indication for the daemon that the driver is in a state ready to receive requests.
        [JsonRpcMethod("hello")]
        public Task HelloAsync() => vpnDriverCommunication.HandleHelloAsync();
    }
}
