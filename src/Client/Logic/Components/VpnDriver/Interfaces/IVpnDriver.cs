/*
 * Contract for a VPN driver that its controlling logic drives. It can connect, close and undeploy
 * the driver, push site configuration, log level and gateway disconnections to it, and report back
 * site status, errors and idle time through events. It also carries the control-channel
 * communication members it inherits.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using System;
using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
    {
        void Connect();
        void Close();
        void UnDeploy();
        bool OutOfSync { get; }
        event SiteStatusChangedDelegate OnSiteStatusChanged;
        event ErrorDelegate OnError;
        event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        void SynchronizeSiteConfig(SiteConfig siteConfig);
        void SetLogLevel(LogLevel logLevel);
        void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
        string DriverName { get; }

        /// <summary>
        /// Default interface implementation that does nothing; an implementing driver may provide
        /// its own.
        /// </summary>
        public void LogExtraInfo()
        {
        }
    }
}
