namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Payload of a verified-DNS-names token: controller host names, in clear and as SHA-256 hashes.
/// </summary>
public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }

    public List<string> Names { get; set; } = new();

    public List<string> Hashes { get; set; } = new();
}
