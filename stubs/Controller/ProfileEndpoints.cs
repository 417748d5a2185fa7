// Stand-in for the controller server's endpoints that adding a profile reaches: the CA download
// and the identity provider lookup.
namespace ControllerStub;

public static class ProfileEndpoints
{
    public static void Map(WebApplication app, ControllerData data, ControllerCertificates certificates)
    {
        app.MapGet("/certificate-authority/ca/", () => Results.Ok(new { certificate = certificates.CaBase64 }));

        app.MapGet("/identity-providers/by-id/{id:guid}", (Guid id) =>
            data.IdentityProviders.Find(provider => provider.Id == id) is { } provider
                ? Results.Ok(provider)
                : Results.NotFound(new { message = $"No identity provider '{id}'." }));

        app.MapGet("/identity-providers/{name}", (string name) =>
            data.FindIdentityProvider(name) is { } provider
                ? Results.Ok(provider)
                : Results.NotFound(new { message = $"No identity provider '{name}'." }));
    }
}
