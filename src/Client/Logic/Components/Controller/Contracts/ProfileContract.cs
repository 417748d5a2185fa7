namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One profile pushed by the administrator: its name, its profile link and its profile group.
/// </summary>
public class ProfileContract
{
    public string Name { get; set; }

    public string Url { get; set; }

    public string? Grouping { get; set; }

    public int Priority { get; set; }

    public override string ToString() => $"{Name} ({Url})";
}
