using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Hands what one gateway asks for to the parts of the session that deal with it: remedies to the
/// user actions, token renewals to the token provider, a dropped session to the gateway logic.
/// </summary>
public class ControlChannelRemedyEvents : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly IGatewayLogic _gatewayLogic;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    public ControlChannelRemedyEvents(string siteId, string debugName, IGatewayLogic gatewayLogic, IRemedyConsumer remedyConsumer,
        ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _remedyConsumer = remedyConsumer;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    public Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleOtpAsync(RemedyOtp remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleEnterPasswordAsync(RemedyEnterPassword remedy) => _remedyConsumer.ConsumeAsync(remedy);

    public Task HandleReasonAsync(RemedyReason remedy) => _remedyConsumer.ConsumeAsync(remedy);

    /// <summary>
    /// The session deploys the gateways of its entitlement tokens, so a relayed list is only logged.
    /// </summary>
    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"The gateway relayed the gateways [{string.Join("; ", gatewayConfigRelay.Gateways)}]."));
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Token '{tokenRenewal.Id}' should be renewed within {tokenRenewal.TimeLeft} seconds."));
        _tokenProvider.UpdateTokenId(tokenRenewal.Id);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Token '{tokenRevocation.Id}' was revoked ('{tokenRevocation.Reason}'), {tokenRevocation.TimeLeft} seconds left."));
        _tokenProvider.UpdateTokenId(tokenRevocation.Id);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"The gateway removed the session ('{sessionRemoved.Reason}'). Will log in again."));
        _gatewayLogic.ForceReconnect();
    }

    /// <summary>
    /// The site's app catalogue replaces the site's apps.
    /// </summary>
    public void HandleAppUpdate(AppsContract apps)
    {
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"The gateway reported {apps.Apps?.Count ?? 0} apps."));
        _clientAppSource.UpdateApps(_siteId, apps.Apps?.Select(app => new ClientApp(app.Key, app.Value.DisplayName, app.Value.Uri))
            .ToList() ?? new List<ClientApp>());
    }

    /// <summary>
    /// The logs are packed where the user can hand them over; there is no upload to the host.
    /// </summary>
    public void HandleSendLogs(string id, string hostname)
    {
        var path = _logPackageHandler.SaveLogs();
        Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Logs '{id}' for '{hostname}' saved to '{path}'."));
    }
}
