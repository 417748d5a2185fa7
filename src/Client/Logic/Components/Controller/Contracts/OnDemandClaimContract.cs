namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A claim the client evaluates on demand; Command "runScript" runs the device script named in
/// Arguments.
/// </summary>
public class OnDemandClaimContract
{
    public string Name { get; set; }

    public string Command { get; set; }

    public List<string> Arguments { get; set; } = new();

    public override string ToString() => $"{Name} ({Command})";
}
