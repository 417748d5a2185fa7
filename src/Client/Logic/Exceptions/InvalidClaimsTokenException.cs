namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller's claims token could not be read.
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message) : base(message)
    {
    }

    public InvalidClaimsTokenException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
