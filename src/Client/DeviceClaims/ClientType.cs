namespace Shared.Client.DeviceClaims;

/// <summary>
/// The kind of client this core runs in.
/// </summary>
public enum ClientType
{
    Desktop,
    Web,
    Connector,
    Sso,
    Headless
}
