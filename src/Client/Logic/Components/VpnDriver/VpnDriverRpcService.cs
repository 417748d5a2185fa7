/*
 * Target object for JSON-RPC calls from the VPN driver process. Each method is bound to a wire
 * name by its attribute and passes its arguments straight to the matching VpnDriverCommunication
 * handler. The service keeps no state apart from that handler reference.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using StreamJsonRpc;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverRpcService
    {
        private readonly VpnDriverCommunication _vpnDriverCommunication;

        public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
        {
            _vpnDriverCommunication = vpnDriverCommunication;
        }
        
        [JsonRpcMethod("error")]
        public void Error(int code, string message)
        {
            // The integer is cast to the error enum without a range check, so an unknown code
            // passes through as an unnamed value.
            _vpnDriverCommunication.HandleError((VpnErrorCode)code, message);
        }
        
        [JsonRpcMethod("status")]
        public void Status(string id, Dictionary<string, SiteStatus> sites, string ip4 = null, string ip6 = null)
        {
            // The id argument is not forwarded; ip4 and ip6 default to null when the caller omits
            // them.
            _vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);
        }

        [JsonRpcMethod("log")]
        public void Log(string message)
        {
            _vpnDriverCommunication.HandleOnLogDelegate(message);
        }

        /// <summary>
        /// With single-object deserialization, the whole parameter object is bound to one
        /// VpnSendToContract, not spread over separate arguments.
        /// </summary>
        [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
        public void SendToMessage(VpnSendToContract contract)
        {
            _vpnDriverCommunication.HandleOnSendToMessage(contract.id, contract.siteId, contract.message);
        }

        [JsonRpcMethod("send-to-error")]
        public void SendToError(string id, string siteId)
        {
            _vpnDriverCommunication.HandleOnSendToError(id, siteId);
        }

        [JsonRpcMethod("pause")]
        public void Pause()
        {
            // Pause and resume share one handler; true means pause and false means resume.
            _vpnDriverCommunication.HandlePauseResume(true);
        }

        [JsonRpcMethod("resume")]
        public void Resume()
        {
            _vpnDriverCommunication.HandlePauseResume(false);
        }

        [JsonRpcMethod("network-idle-status")]
        public void NetworkIdleStatus(uint idle)
        {
            _vpnDriverCommunication.HandleNetworkIdleStatus(idle);
        }

        [JsonRpcMethod("hello")]
        public void Hello()
        {
            _vpnDriverCommunication.HandleHello();
        }
    }
}
