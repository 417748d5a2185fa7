namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Sign-in succeeded but the controller granted no entitlement token.
/// </summary>
public class NoEntitlementException : Exception
{
    public NoEntitlementException() : base("No entitlement token received.")
    {
    }
}
