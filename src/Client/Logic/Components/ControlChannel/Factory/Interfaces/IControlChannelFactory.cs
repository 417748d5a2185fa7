using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory
{
    /// <summary>
    /// Throws IOException when the site's channel cannot be opened.
    /// </summary>
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>
    /// Releases what the last created client uses; called before that client is disposed.
    /// </summary>
    void CleanUp();
}
