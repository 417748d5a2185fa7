namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// A request body sent to a gateway; Version is the site's API version.
/// </summary>
public interface IGatewayContract
{
    int Version { get; set; }
}
