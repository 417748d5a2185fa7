namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Where the gateways of a session hand in the apps they report (app-update), for the session's
/// client-app logic.
/// </summary>
public class ClientAppSource
{
}
