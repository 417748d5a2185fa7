namespace Shared.Service.Exceptions;

/// <summary>
/// Base of the errors raised while the service answers a prompt from its configuration.
/// </summary>
public class ServiceException : Exception
{
    public ServiceException(string message) : base(message)
    {
    }
}
