namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider cannot be answered from the service configuration.
/// </summary>
public class ProviderNotSupportedException : ServiceException
{
    public ProviderNotSupportedException(string message) : base(message)
    {
    }
}
