// Stand-in for the controller server's sign-in endpoints: sign-in with a password from the data
// file, an external identity provider's answer or a certificate it issued; claims and entitlement
// tokens for that user's sites, the VPN client certificate, and sign-out.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControllerStub.SignIn;

namespace ControllerStub;

public static class SignInEndpoints
{
    private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";
    private static readonly TimeSpan ClaimsLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan SignedDataMaxAge = TimeSpan.FromMinutes(5);

    public static void Map(WebApplication app, ControllerData data, ControllerCertificates certificates)
    {
        var tokens = new SignedTokens(certificates.Ca.GetECDsaPrivateKey()!);
        var signedOut = new ConcurrentDictionary<string, bool>();
        if (data.UserCertificatesFolder != null)
        {
            UserCertificates.Write(Path.GetFullPath(data.UserCertificatesFolder), data, certificates.Ca);
        }

        ExternalProviderPage.Map(app, data, tokens);

        app.MapPost("/authentication/", (LoginRequest login) =>
        {
            var provider = data.FindIdentityProvider(login.ProviderName ?? string.Empty);
            var username = provider?.Type switch
            {
                "Credentials" => data.Users.Find(user => user.Username == login.Username && user.Password == login.Password)?.Username,
                "Saml" => tokens.Verify(login.SamlResponse) is { } answer && (string?)answer["kind"] == ExternalProviderPage.AnswerKind &&
                          (string?)answer["provider"] == provider.Name ? (string?)answer["username"] : null,
                "Certificate" => CertificateUser(login.SignedData, certificates.Ca),
                _ => null
            };
            var user = data.Users.Find(user => user.Username == username &&
                                               user.IdentityProvider.Equals(provider!.Name, StringComparison.OrdinalIgnoreCase));
            return user == null
                ? Refused(provider?.Type == "Credentials" ? "The user name or password is incorrect." : "Sign-in refused.")
                : Results.Ok(new { claimsToken = ClaimsToken(tokens, user) });
        });

        app.MapGet("/authentication/refresh-token", (HttpRequest request) =>
            SignedInUser(request, data, tokens, signedOut) is { } user
                ? Results.Ok(new { claimsToken = ClaimsToken(tokens, user) })
                : Refused("The claims token is not valid."));

        app.MapGet("/authorization/", (HttpRequest request) =>
        {
            if (SignedInUser(request, data, tokens, signedOut) is not { } user)
            {
                return Refused("The claims token is not valid.");
            }

            var entitlementTokens = data.Sites.Where(site => user.Sites.Contains(site.Name))
                .Select(site => tokens.Create(EntitlementPayload(data, user, site), ClaimsLifetime)).ToList();
            return Results.Ok(new { entitlementTokens });
        });

        app.MapPost("/certificate-authority/csr/client/", (HttpRequest request, PublicKeyRequest csr) =>
        {
            if (SignedInUser(request, data, tokens, signedOut) is not { } user)
            {
                return Refused("The claims token is not valid.");
            }

            try
            {
                var signingRequest = CertificateRequest.LoadSigningRequestPem(csr.PublicKey, HashAlgorithmName.SHA256);
                using var certificate = UserCertificates.Issue(certificates.Ca, $"CN={user.Username}",
                    signingRequest.PublicKey, ClientAuthentication);
                return Results.Ok(new { certificate = Convert.ToBase64String(certificate.RawData) });
            }
            catch (CryptographicException e)
            {
                return Results.BadRequest(new { message = $"The signing request is not valid. {e.Message}" });
            }
        });

        app.MapPost("/authentication/logout/", (HttpRequest request) =>
        {
            if (ClaimsOf(request, tokens) is not { } claims)
            {
                return Refused("The claims token is not valid.");
            }

            signedOut[(string)claims["jti"]!] = true;
            return Results.Ok();
        });
    }

    private static IResult Refused(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status401Unauthorized);

    private static string ClaimsToken(SignedTokens tokens, UserData user) => tokens.Create(new JsonObject
    {
        ["kind"] = "claims",
        ["username"] = user.Username,
        ["distinguishedName"] = $"CN={user.Username}",
        ["provider"] = user.IdentityProvider
    }, ClaimsLifetime);

    private static JsonObject EntitlementPayload(ControllerData data, UserData user, SiteData site) => new()
    {
        ["kind"] = "entitlement",
        ["allocatedIpv4"] = $"100.64.{data.Users.IndexOf(user) + 1}.{data.Sites.IndexOf(site) + 1}",
        ["site"] = JsonSerializer.SerializeToNode(new
        {
            id = site.Id,
            name = site.Name,
            routes = site.Routes,
            gateways = data.Gateways.Where(gateway => site.Gateways.Contains(gateway.Name))
                .Select(gateway => new { name = gateway.Name, host = gateway.Host, vpnProtocol = "Tls", weight = 1 }),
            connectionBrokers = Array.Empty<object>()
        }),
        ["entitlements"] = JsonSerializer.SerializeToNode(site.Entitlements.Select(name =>
            new { name, policyNames = new[] { $"{user.IdentityProvider} users" } }))
    };

    /// <summary>
    /// The claims of the bearer: base64 of {"claimsToken": ...}, a claims token this stand-in signed.
    /// </summary>
    private static JsonObject? ClaimsOf(HttpRequest request, SignedTokens tokens)
    {
        var header = request.Headers.Authorization.ToString();
        try
        {
            var bearer = header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? JsonNode.Parse(Convert.FromBase64String(header["Bearer ".Length..]))
                : null;
            var claims = tokens.Verify((string?)bearer?["claimsToken"]);
            return (string?)claims?["kind"] == "claims" ? claims : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static UserData? SignedInUser(HttpRequest request, ControllerData data, SignedTokens tokens,
        ConcurrentDictionary<string, bool> signedOut) =>
        ClaimsOf(request, tokens) is { } claims && !signedOut.ContainsKey((string)claims["jti"]!)
            ? data.Users.Find(user => user.Username == (string?)claims["username"])
            : null;

    /// <summary>
    /// The user named by a certificate the CA issued, when it signed fresh sign-in data for it.
    /// </summary>
    private static string? CertificateUser(SignedDataRequest? signedData, X509Certificate2 ca)
    {
        if (signedData == null)
        {
            return null;
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData.Certificate));
            using var key = certificate.GetRSAPublicKey();
            var content = Convert.FromBase64String(signedData.Data);
            var timestamp = (long?)JsonNode.Parse(content)?["timestamp"] ?? 0;
            var fresh = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) < SignedDataMaxAge.TotalSeconds;
            return fresh && key != null && UserCertificates.IsIssuedBy(certificate, ca) &&
                   key.VerifyData(content, Convert.FromBase64String(signedData.Signature), HashAlgorithmName.SHA256,
                       RSASignaturePadding.Pkcs1)
                ? certificate.GetNameInfo(X509NameType.SimpleName, false)
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}

public record LoginRequest(string? ProviderName, string? Username, string? Password, string? SamlResponse,
    SignedDataRequest? SignedData);

public record SignedDataRequest(string Data, string Signature, string Certificate);

public record PublicKeyRequest(string PublicKey);
