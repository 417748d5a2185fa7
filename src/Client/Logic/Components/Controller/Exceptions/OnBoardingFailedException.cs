using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller rejected the on-boarding one-time password; OnBoardingAllowed tells whether
/// another try is allowed.
/// </summary>
public class OnBoardingFailedException : ErrorMessageException
{
    public OnBoardingFailedException(string message, bool onBoardingAllowed) : base(message)
    {
        OnBoardingAllowed = onBoardingAllowed;
    }

    public bool OnBoardingAllowed { get; }
}
