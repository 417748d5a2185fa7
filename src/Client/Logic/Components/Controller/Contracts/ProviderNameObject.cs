namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller describes it. Type is "Credentials", "Saml" or
/// "Certificate".
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string? DisplayName { get; set; }

    public string Type { get; set; }

    public override string ToString() => $"{Name} ({Type}, {Id})";
}
