namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway did not accept the device claims.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception inner) : base(message, inner)
    {
    }
}
