namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One profile pushed by the administrator: its name and its profile link.
/// </summary>
public class ProfileContract
{
    public string Name { get; set; }

    public string Url { get; set; }

    public override string ToString() => $"{Name} ({Url})";
}
