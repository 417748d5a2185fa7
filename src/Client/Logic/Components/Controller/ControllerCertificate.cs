namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Names the secure-storage slot of a VPN client certificate: one per controller and user.
/// </summary>
public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName) =>
        $"{controllerUrl.Url.Host}:{controllerUrl.Url.Port}/{distinguishedName}";
}
