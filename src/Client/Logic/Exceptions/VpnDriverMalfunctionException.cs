namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The VPN driver is broken beyond retrying; the message is shown to the user.
/// </summary>
public class VpnDriverMalfunctionException : Exception
{
    public VpnDriverMalfunctionException(string message) : base(message)
    {
    }
}
