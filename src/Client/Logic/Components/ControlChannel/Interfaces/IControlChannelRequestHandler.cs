namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    /// <summary>
    /// Throws the error the request ended with, if any.
    /// </summary>
    bool GetResult();
}
