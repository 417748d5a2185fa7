// Stand-in for the controller server's sign-in endpoints: sign-in with a password from the data
// file, an external identity provider's answer or a certificate it issued; claims and entitlement
// tokens for that user's sites, the VPN client certificate, and sign-out.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControllerStub.Otp;
using ControllerStub.SignIn;

namespace ControllerStub;

/// <summary>
/// Sign-in resolves the user through LoginUser, then returns either the second-factor answer or the
/// claims token. Refresh, authorization and the client-certificate request each find the user again
/// from the bearer's claims through SignedInUser. All tokens are made and checked by the one
/// SignedTokens built from the CA's private key. Sign-out records the claims token's jti in a
/// dictionary that lives only as long as the mapped endpoints, and SignedInUser refuses any token
/// whose jti is in it.
/// </summary>
public static class SignInEndpoints
{
    private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";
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

        app.MapPost("/authentication/", (HttpRequest request, LoginRequest login) =>
            LoginUser(data, tokens, certificates.Ca, login) is not { } user
                ? Refused(data.FindIdentityProvider(login.ProviderName ?? string.Empty)?.Type == "Credentials"
                    ? "The user name or password is incorrect."
                    : "Sign-in refused.")
                : OtpEndpoints.SecondFactorRequired(data, user, ClaimsOf(request, tokens)) ??
                  Results.Ok(Authenticated(tokens, data, user, ClaimsOf(request, tokens))));

        app.MapGet("/authentication/refresh-token", (HttpRequest request) =>
            SignedInUser(request, data, tokens, signedOut) is { } user
                ? Results.Ok(new { claimsToken = ClaimsToken(tokens, user, data, ClaimsOf(request, tokens)) })
                : Refused("The claims token is not valid."));

        app.MapGet("/authorization/", (HttpRequest request) =>
        {
            if (SignedInUser(request, data, tokens, signedOut) is not { } user)
            {
                return Refused("The claims token is not valid.");
            }

            if (OtpEndpoints.SecondFactorExpired(data, user, ClaimsOf(request, tokens)) is { } secondFactor)
            {
                return secondFactor;
            }

            var entitlementTokens = data.Sites.Where(site => user.Sites.Contains(site.Name))
                .Select(site => tokens.Create(EntitlementPayload(data, user, site), Lifetime(data))).ToList();
            return Results.Ok(new
            {
                entitlementTokens,
                data.MessageOfTheDay,
                data.TrustedNetworkCheckDnsSuffix,
                profileSettings = PushedProfiles(request, data, certificates),
                clientUpdateUrl = UpdateEndpoints.Url(app, data),
                forceClientUpdate = data.ClientUpdate?.Force ?? false
            });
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

    /// <summary>
    /// The user a sign-in request names, when its password, external answer or certificate is right.
    /// </summary>
    internal static UserData? LoginUser(ControllerData data, SignedTokens tokens, X509Certificate2 ca, LoginRequest login)
    {
        var provider = data.FindIdentityProvider(login.ProviderName ?? string.Empty);
        var username = provider?.Type switch
        {
            "Credentials" => data.Users.Find(user => user.Username == login.Username && user.Password == login.Password)?.Username,
            "Saml" => tokens.Verify(login.SamlResponse) is { } answer && (string?)answer["kind"] == ExternalProviderPage.AnswerKind &&
                      (string?)answer["provider"] == provider.Name ? (string?)answer["username"] : null,
            "Certificate" => CertificateUser(login.SignedData, ca),
            _ => null
        };
        return data.Users.Find(user => user.Username == username &&
                                       user.IdentityProvider.Equals(provider!.Name, StringComparison.OrdinalIgnoreCase));
    }

    private static IResult Refused(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status401Unauthorized);

    private static TimeSpan Lifetime(ControllerData data) => TimeSpan.FromSeconds(data.TokenLifetimeSeconds);

    /// <summary>
    /// The claims token and what comes with it: the password expiry warning and the idle timeout.
    /// </summary>
    internal static object Authenticated(SignedTokens tokens, ControllerData data, UserData user, JsonObject? claims = null) => new
    {
        claimsToken = ClaimsToken(tokens, user, data, claims),
        passwordWarning = data.PasswordExpiresInDays is { } days
            ? new { message = $"Your password expires in {days} days.", expires = DateTimeOffset.UtcNow.AddDays(days) }
            : null,
        data.InactivityTimeoutMinutes,
        data.NetworkInactivityTimeoutEnabled,
        data.DnsServers,
        dnsSearchDomains = data.Sites.Where(site => user.Sites.Contains(site.Name)).SelectMany(site => site.DnsSearchDomains ?? new())
    };

    /// <summary>
    /// A pushed profile without a link gets this controller's own link (as the request reached it).
    /// </summary>
    private static object? PushedProfiles(HttpRequest request, ControllerData data, ControllerCertificates certificates) =>
        data.ProfileSettings is not { } settings ? null : new
        {
            settings.ControlledByAdmin,
            settings.Force,
            settings.Silent,
            profiles = settings.Profiles.Select(profile => new
            {
                profile.Name,
                url = profile.Url ?? $"https://{request.Host}/?caFingerprint={certificates.CaFingerprint}" +
                      $"&identityProviderName={Uri.EscapeDataString(profile.IdentityProvider ?? string.Empty)}",
                profile.Grouping,
                profile.Priority
            })
        };

    /// <summary>
    /// The claims of the user's previous claims token (its second factor and answered remedies) are kept.
    /// </summary>
    internal static string ClaimsToken(SignedTokens tokens, UserData user, ControllerData data, JsonObject? claims = null)
    {
        var payload = new JsonObject
        {
            ["kind"] = "claims",
            ["username"] = user.Username,
            ["distinguishedName"] = $"CN={user.Username}",
            ["provider"] = user.IdentityProvider
        };
        foreach (var (name, value) in (string?)claims?["username"] == user.Username ? claims! : new JsonObject())
        {
            payload[name] ??= value?.DeepClone();
        }

        return tokens.Create(payload, Lifetime(data));
    }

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
            new { name, policyNames = new[] { $"{user.IdentityProvider} users" }, apps = site.Apps?.GetValueOrDefault(name) ?? new() }),
            JsonSerializerOptions.Web)
    };

    /// <summary>
    /// The claims of the bearer: base64 of {"claimsToken": ...}, a claims token this stand-in signed.
    /// </summary>
    internal static JsonObject? ClaimsOf(HttpRequest request, SignedTokens tokens)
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
    internal static string? CertificateUser(SignedDataRequest? signedData, X509Certificate2 ca)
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
    SignedDataRequest? SignedData, OnBoardingOtpRequest? Otp = null);

public record SignedDataRequest(string Data, string Signature, string Certificate);

public record PublicKeyRequest(string PublicKey);
