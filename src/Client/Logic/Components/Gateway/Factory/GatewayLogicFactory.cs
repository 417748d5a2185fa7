/*
 * Builds a GatewayLogic for one named gateway of a site, using that site's token from the current
 * authorization data, and counts a site's gateways. Each created gateway gets a new
 * ControlChannelFactory built from the site's API version and the shared dependencies passed to
 * the constructor, plus two increasing retry timers.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(
        ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider                   tokenProvider,
        IDeviceClaimsTokenConsumer       deviceTokenConsumer,
        ISiteStatusProvider              siteStatusProvider,
        IRemedyConsumer                  remedyConsumer,
        LogPackageHandler                logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider           = tokenProvider;
        _deviceTokenConsumer     = deviceTokenConsumer;
        _siteStatusProvider      = siteStatusProvider;
        _remedyConsumer          = remedyConsumer;
        _logPackageHandler       = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        // The token is matched by SiteInfo.Name against siteId. With no authorization data, no
        // matching site or no matching gateway, the method returns null.
        var tokenForSiteId = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        var gatewayInfo    = tokenForSiteId?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

        if (gatewayInfo == null)
        {
            return null;
        }

        // The null-forgiving operator holds because a non-null gatewayInfo can only come from a
        // non-null token.
        var controlChannelFactory = new ControlChannelFactory(tokenForSiteId!.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider,
                                                              _tokenProvider, clientAppSource, _logPackageHandler);
        TimePassed frequency = 1;
        TimePassed checkConnectionDelay = 30;
        // One timer, built from 1 and 30, is passed for the connecting phase and a second, built
        // from 3 and 10, for the other phase. How those values step is decided by
        // RetryTimerIncreasing.
        var retryTimerWhenConnecting = new RetryTimerIncreasing(frequency, checkConnectionDelay);
        var retryTimer = new RetryTimerIncreasing(3, 10);
        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));
        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer, retryTimerWhenConnecting, retryTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Yields 0 when there is no authorization data or no token for the site.
        return _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
    }
}
