namespace ControllerStub;

/// <summary>
/// The sign-in endpoints (issue [sign-in]).
/// </summary>
public static class SignInEndpoints
{
    public static void Map(WebApplication app, ControllerData data, ControllerCertificates certificates)
    {
    }
}
