namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// Value of the Authorization header of a request ("Bearer ...").
/// </summary>
public class AuthorizationHeader
{
    public string Authorization { get; set; }
}
