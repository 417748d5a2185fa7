/*
 * Wraps the driver RPC link in a connection and deployment state machine that the rest of the
 * client drives. Outgoing calls (connect, deploy, undeploy, disconnect, logging, control-channel
 * sends) go straight to VpnDriverCommunication. Events that link raises come back through the
 * private handlers, which update Connected, the pause flag on IPlatformTools and the remembered
 * site config before re-raising them to subscribers. The remembered config is cleared on undeploy,
 * on a Disconnected status, on resume and on a failed deploy, so the next SynchronizeSiteConfig
 * call sends a fresh deploy.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Also serves as the IVpnDriverControlChannelCommunication that each VpnDriverControlChannel
/// subscribes to, so its events fan out to every open per-site channel.
/// </summary>
public class VpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
{
    /// <summary>
    /// Backing field for Connected; it is only written through the property setter, so every change
    /// raises OnConnectionChanged.
    /// </summary>
    private bool _connected;
    private readonly string _debugName;

    private readonly VpnDriverCommunication _communication;
    private readonly IPlatformTools _platformTools;
    /// <summary>
    /// Last config sent to the driver, or null when the next synchronization must deploy again
    /// regardless of what is passed in.
    /// </summary>
    private SiteConfig? _synchronizedSiteConfig;

    /// <summary>
    /// True while a deploy or undeploy is in flight, and left true if that call throws.
    /// </summary>
    public bool OutOfSync { get; private set; }

    public bool Connected
    {
        get => _connected;
        // Raises OnConnectionChanged on every assignment, even when the value does not change.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    // Interface >>

    public string DriverName => "VPN Driver";

    public event ErrorDelegate? OnError;

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;

    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;

    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    public event ConnectionChangedDelegate? OnConnectionChanged;

    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    // << Interface

    public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
    {
        _debugName = DriverName;
        _communication = new VpnDriverCommunication(communicationFactory);
        _platformTools = platformTools;
        // NotifyOnCommunicationError builds a new lambda on each call, which forwards driver
        // errors to OnError.
        _communication.OnError += NotifyOnCommunicationError();
        _communication.OnStatusChanged += OnCommunicationStatusChanged;
        _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
        _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
        _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
        _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
    }

    public void Dispose()
    {
        // Closes the link before detaching the handlers, so subscribers still receive the final
        // Disconnected status and connection change.
        Close();
        _communication.OnError -= NotifyOnCommunicationError();
        _communication.OnStatusChanged -= OnCommunicationStatusChanged;
        _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
        _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
        _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
        _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
        _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
    }

    public void Close()
    {
        if (Connected)
        {
            _communication.Close();
            Connected = false;
        }
    }

    public void UnDeploy()
    {
        if (_synchronizedSiteConfig != null)
        {
            // Only notifies the driver when a config was deployed, but always resets local state.
            _communication.UnDeploy();
        }

        _synchronizedSiteConfig = null;
        Connected = false;
    }

    public void Connect()
    {
        _communication.Connect();
        // _communication.Connect already raises a Connected status that sets this property, so
        // subscribers can see OnConnectionChanged(true) twice.
        Connected = true;
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        _communication.SetLogLevel(logLevel);
    }

    public void LogExtraInfo()
    {
        _communication.LogExtraInfo();
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Returns early when the config compares equal to the remembered one; the remembered value
        // is cleared elsewhere whenever a fresh deploy is required.
        if (_synchronizedSiteConfig == siteConfig) // This is just an optimization.
        {
            return;
        }
        _synchronizedSiteConfig = siteConfig;

        Log.Trace(_debugName.CreateCallerLog($"SiteConfig '{siteConfig}'."));
        OutOfSync = true;
        try
        {
            // An empty site list is sent as undeploy rather than as a deploy with no sites, which
            // also keeps the Sites[0] lookup in Deploy in range.
            if (siteConfig.Sites.Count > 0)
            {
                _communication.Deploy(siteConfig);
            }
            else
            {
                _communication.UnDeploy();
            }
        }
        catch (RpcException)
        {
            // Forgetting the config makes the next call with the same config retry the deploy;
            // OutOfSync stays true because the exception skips the reset below.
            _synchronizedSiteConfig = null;
            throw;
        }
        catch (OperationCanceledException e)
        {
            // A cancelled call is only logged: the config stays remembered and OutOfSync is reset.
            // An IOException instead reaches the caller after the communication layer raised a
            // Disconnected status, which already cleared the remembered config.
            Log.Warn(_debugName.CreateCallerLog($"Synchronizing VPN failed. Reason '{e.Message}'."));
        }
        OutOfSync = false;
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        // A cancellation only skips that gateway and the loop goes on, while an IOException ends
        // the loop and reaches the caller.
        foreach (var disconnectedGateway in disconnectedGateways)
        {
            try
            {
                _communication.Disconnect(disconnectedGateway);
            }
            catch (OperationCanceledException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Disconnecting VPN failed. Reason '{e.Message}'."));
            }
        }
    }

    // Private

    /// <summary>
    /// Returns local product delegate
    /// </summary>
    private ErrorDelegate NotifyOnCommunicationError()
    {
        return (code, message) => { OnError?.Invoke(code, message); };
    }

    private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
    {
        // Any status change, connected or disconnected, ends a pause the driver requested.
        _platformTools.Pause = false;

        switch (status)
        {
            case VpnDriverCommunicationStatus.Disconnected:
                // The driver loses its deployment when the link drops, so the next synchronization
                // must deploy again.
                _synchronizedSiteConfig = null;
                Connected = false;
                break;

            case VpnDriverCommunicationStatus.Connected:
                Connected = true;
                break;
        }
    }

    private void OnPauseOrResumeReceived(bool pause)
    {
        _platformTools.Pause = pause;
        if (pause == false)
        {
            // After a resume the driver state is treated as unknown, so the remembered config is
            // dropped and the next synchronization redeploys.
            _synchronizedSiteConfig = null;
        }
    }

    private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
    {
        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        Log.Debug(sites.Statuses?.ToArrayString());
        // Subscribers get the full status set first; then each disconnected site is reported as a
        // control-channel error, which makes that site's VpnDriverControlChannel cancel its
        // pending reads.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        if (sites.Statuses == null)
        {
            return;
        }

        foreach (var sitesStatus in sites.Statuses)
        {
            if (sitesStatus.Value.SiteState == SiteState.Disconnected)
            {
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        _communication.SendToMessage(contract);
    }
}
