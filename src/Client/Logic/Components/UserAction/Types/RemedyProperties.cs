namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Identifies the unmet claim and the identity provider a remedy re-authenticates against.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string? name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    /// <summary>
    /// A missing or malformed provider id gives Guid.Empty (no specific provider).
    /// </summary>
    public RemedyProperties(string claimSuffix, string? providerId, string? name)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, name)
    {
    }

    public string ClaimSuffix { get; }

    public Guid ProviderId { get; }

    public string? Name { get; }

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
}
