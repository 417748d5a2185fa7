using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// One JSON-RPC session with a site's gateway. Requests return at once; their outcome is read
/// from the returned handler.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken);

    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken);

    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}
