using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Runs the sites through a local proxy device rather than a tunnel. Site status and
/// control-channel events from the device are re-raised on this driver.
/// </summary>
public class ProxyVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private bool _connected;
    private SiteConfig? _siteConfig;
    private readonly ProxyVpnDevice _proxyVpnDevice;

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public bool OutOfSync { get; private set; }

    public bool Connected
    {
        get => _connected;
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "SDP_PROXY Driver";

    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        // The local proxy host, the two ports and the last argument are fixed here and cannot be
        // configured.
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public void Connect()
    {
        _proxyVpnDevice.Connect();
        // OutOfSync stays true from here until a site config is actually deployed. This tells
        // callers that the device is connected but has no deployment yet.
        OutOfSync = true;
        Connected = true;
    }

    public void Dispose()
    {
        Log.Info("Disposing ProxyVpnDriver");
        Close();
    }

    public void Close()
    {
        UnDeploy();
    }

    public void UnDeploy()
    {
        // Setting Connected raises OnConnectionChanged(false) before the device logs out, so
        // subscribers hear of the disconnect even if Logout throws.
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Returns early while disconnected, so a config received before Connect is dropped and
        // never deployed. The equality check skips redeploying the same config; with reference
        // equality, an equal but new instance still redeploys.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        Log.Debug($"Site Config received to deploy '{siteConfig}'");

        var vpnDeployment = siteConfig.ConvertToVpnDeployment();
        var deploymentStr = Serializer.ToJson(vpnDeployment);
        Log.Debug("Deploying '" + deploymentStr + "'.");
        _proxyVpnDevice.Deploy(deploymentStr, siteConfig.ClientCertificateP12, siteConfig.CaCert);
        // Stored once deployed, so if Deploy throws, the same config is deployed again on retry
        // while OutOfSync stays true.
        _siteConfig = siteConfig;
        OutOfSync = false;
    }

    public void SetLogLevel(LogLevel logLevel)
    {
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
    }

    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {

        Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
        // Subscribers get the status even when Statuses is null. Only the per-site error pass
        // below needs the dictionary.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        if (sites.Statuses == null)
        {
            return;
        }

        // Due to the lack of error callbacks in the proxy driver, if site configuration is wrong,
        // the onProxyError callback in NativeVpnLibraryHandler is never called even though the site is in Disconnected state after retrying.
        // client should never attempt to connect to a disconnected site inside of the VPN tunnel. To prevent from hanging forever on error state to disconnected site,
        // we send an error message to the client here to go to error state. This will help not to retry over and over again to already disconnected site.
        foreach (var sitesStatus in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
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
        _proxyVpnDevice.SendToServer(contract);
    }
}
