namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profiles the administrator controls, and whether they are forced and applied silently.
/// </summary>
public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }

    public bool Force { get; set; }

    public bool? Silent { get; set; }

    public List<ProfileContract> Profiles { get; set; } = new();

    public override string ToString() =>
        $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Silent: {Silent}, Profiles: [{string.Join(", ", Profiles)}]";
}
