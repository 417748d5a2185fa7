namespace Shared.Service.Exceptions;

/// <summary>
/// On-boarding cannot be done from the service configuration.
/// </summary>
public class OnboardingProviderNotSupportedException : ServiceException
{
    public OnboardingProviderNotSupportedException(string message) : base(message)
    {
    }
}
