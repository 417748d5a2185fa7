namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// For calls that carry no values.
/// </summary>
public class EmptyContract
{
}
