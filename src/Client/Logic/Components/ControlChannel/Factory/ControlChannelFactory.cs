/*
 * Builds the JSON-RPC client for one site's control channel. Each CreateControlChannelClient call
 * first releases the previous client's channel, then opens a new text-message channel for the
 * site. It routes the calls the gateway sends through ControlChannelClientRpcService to a new
 * ControlChannelRemedyEvents bound to the given gateway logic, and starts listening. Only then
 * does it record the channel for CleanUp. Any failure inside that setup other than an IOException
 * disposes the new channel and is rethrown as an IOException, so callers handle one exception
 * type.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Opens a site's control channel through the VPN driver and puts a JSON-RPC client on it. Keeps
/// the channel of the last created client until CleanUp.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _communicationFactory;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    /// <summary>
    /// The channel of the last client that was fully created; null before the first creation, after
    /// CleanUp, and after a failed attempt.
    /// </summary>
    private ITextMessageCommunication? _communication;

    public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
        ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer,
        ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource,
        LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        // The previous channel is released even if creating the new one then fails, so the old
        // client is left without its channel.
        CleanUp();
        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Opening the control channel to '{_gatewayName}'."));

        // Opened outside the try, so an exception from Create reaches the caller unwrapped and
        // there is nothing to dispose.
        var communication = _communicationFactory.Create(_siteId);
        try
        {
            var remedyEvents = new ControlChannelRemedyEvents(_siteId, _debugName, gatewayLogic, _remedyConsumer, _tokenProvider,
                _clientAppSource, _logPackageHandler);
            var rpc = JsonRpcFactory.CreateJsonRpc(communication, _debugName, new ControlChannelClientRpcService(remedyEvents));
            // The client sends requests at once, so the link must be listening before it is handed out.
            rpc.StartListening();
            // Recorded only after listening has started, so a failed attempt leaves nothing for
            // CleanUp to release.
            _communication = communication;
            return new ControlChannelClient(rpc, _apiVersion, _debugName);
        }
        catch (Exception e) when (e is not IOException)
        {
            // The original exception is kept as the inner exception of the IOException, with its
            // message copied.
            communication.Dispose();
            throw new IOException(e.Message, e);
        }
    }

    public void CleanUp()
    {
        _communication?.Dispose();
        _communication = null;
    }
}
