using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The RADIUS challenge was rejected and has to be started again; ServerMessage is the
/// controller's text, if any.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException innerException, string? serverMessage)
        : base(serverMessage ?? innerException.Message, innerException)
    {
        ServerMessage = serverMessage;
    }

    public string? ServerMessage { get; }
}
