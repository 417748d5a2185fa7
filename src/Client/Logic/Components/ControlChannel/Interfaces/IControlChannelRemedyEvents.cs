using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// Receives what a gateway asks of the client over the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    Task HandleDisplayMessageAsync(RemedyDisplayMessage remedy);
    Task HandleOtpAsync(RemedyOtp remedy);
    Task HandleEnterPasswordAsync(RemedyEnterPassword remedy);
    Task HandleReasonAsync(RemedyReason remedy);
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleSessionRemoved(SessionRemoved sessionRemoved);
    void HandleAppUpdate(AppsContract apps);

    /// <summary>
    /// Throws NotImplementedException when this client cannot collect logs.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
