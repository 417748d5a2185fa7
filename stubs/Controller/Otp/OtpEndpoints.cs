// Stand-in for the controller server's second-factor endpoints: on-boarding (the sign-in's second
// factor: initialize and validate), the second factor and the password a gateway's remedy asks for
// (initialize, validate, enter-password: a claims token with the claim suffix), and the operator's
// answer to a push (POST /push/<user>/approve or /refuse).
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ControllerStub.SignIn;

namespace ControllerStub.Otp;

public static class OtpEndpoints
{
    public static void Map(WebApplication app, ControllerData data, ControllerCertificates certificates)
    {
        var tokens = new SignedTokens(certificates.Ca.GetECDsaPrivateKey()!);
        var factors = new SecondFactors(data);

        app.MapPost("/authentication/on-boarding/otp/initialize/", (HttpRequest request, LoginRequest login) =>
            SignInEndpoints.LoginUser(data, tokens, certificates.Ca, login) is { } user &&
            data.FindIdentityProvider(user.IdentityProvider) is { SecondFactor: not null } provider
                ? Results.Ok(factors.Seed(provider, user, request.Host.Host))
                : Refused("Sign-in refused."));

        app.MapPost("/authentication/on-boarding/otp/", async (LoginRequest login) =>
        {
            if (SignInEndpoints.LoginUser(data, tokens, certificates.Ca, login) is not { } user ||
                data.FindIdentityProvider(user.IdentityProvider) is not { SecondFactor: not null } provider)
            {
                return Refused("Sign-in refused.");
            }

            return await factors.CheckAsync(provider, user, login.Otp?.Otp, login.Otp?.State) is { } refusal
                ? Results.Json(new { message = refusal, onBoarding = new { allowed = true } }, statusCode: StatusCodes.Status401Unauthorized)
                : Results.Ok(SignInEndpoints.Authenticated(tokens, data, user, Renewed(new JsonObject { ["username"] = user.Username }, null)));
        });

        app.MapPost("/authentication/otp/initialize/", (HttpRequest request, OtpInitializeRequest body) =>
            Bearer(request, data, tokens) is ({ } user, _) &&
            data.IdentityProviders.Find(provider => provider.Id == body.ProviderId) is { SecondFactor: not null } provider
                ? Results.Ok(factors.Seed(provider, user, request.Host.Host))
                : Refused("The claims token or the identity provider is not valid."));

        app.MapPost("/authentication/otp/", async (HttpRequest request, OtpRequest body) =>
        {
            if (Bearer(request, data, tokens) is not ({ } user, { } claims) ||
                data.IdentityProviders.Find(provider => provider.Id == body.ProviderId) is not { SecondFactor: not null } provider)
            {
                return Refused("The claims token or the identity provider is not valid.");
            }

            return await factors.CheckAsync(provider, user, body.Otp, body.State) is { } refusal
                ? Refused(refusal)
                : Results.Ok(new { claimsToken = SignInEndpoints.ClaimsToken(tokens, user, data, Renewed(claims, body.ClaimSuffix)) });
        });

        app.MapPost("/authentication/enter-password", (HttpRequest request, EnterPasswordRequest body) =>
        {
            if (Bearer(request, data, tokens) is not ({ } user, { } claims))
            {
                return Refused("The claims token is not valid.");
            }

            var answered = body.Password != null ? body.Password == user.Password
                : body.SamlResponse != null ? tokens.Verify(body.SamlResponse) is { } answer &&
                                              (string?)answer["kind"] == ExternalProviderPage.AnswerKind &&
                                              (string?)answer["username"] == user.Username
                : SignInEndpoints.CertificateUser(body.SignedData, certificates.Ca) == user.Username;
            return answered
                ? Results.Ok(new { claimsToken = SignInEndpoints.ClaimsToken(tokens, user, data, Renewed(claims, body.ClaimSuffix, false)) })
                : Refused("The password is incorrect.");
        });

        app.MapPost("/push/{username}/{answer}", (string username, string answer) =>
            factors.AnswerPush(username, answer == "approve") ? Results.Ok() : Results.NotFound(new { message = $"No push waits for '{username}'." }));
    }

    /// <summary>
    /// A sign-in with a provider that has a second factor is refused until it is given (412), unless
    /// it renews a claims token of the same user that carries one.
    /// </summary>
    public static IResult? SecondFactorRequired(ControllerData data, UserData user, JsonObject? claims) =>
        data.FindIdentityProvider(user.IdentityProvider)?.SecondFactor == null ||
        (string?)claims?["username"] == user.Username && claims?["mfa"] != null
            ? null
            : OtpRequired(user, "Confirm the sign-in with your second factor.");

    /// <summary>
    /// Authorization asks for the second factor again (412) once it is older than the provider allows.
    /// </summary>
    public static IResult? SecondFactorExpired(ControllerData data, UserData user, JsonObject? claims) =>
        data.FindIdentityProvider(user.IdentityProvider) is { SecondFactor: not null, SecondFactorLifetimeSeconds: > 0 } provider &&
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ((long?)claims?["mfa"] ?? 0) > provider.SecondFactorLifetimeSeconds
            ? OtpRequired(user, "Confirm again with your second factor.")
            : null;

    private static IResult OtpRequired(UserData user, string otpMessage) => Results.Json(
        new { message = "A second factor is required.", otpRequired = true, otpMessage, username = user.Username },
        statusCode: StatusCodes.Status412PreconditionFailed);

    private static IResult Refused(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status401Unauthorized);

    private static (UserData?, JsonObject?) Bearer(HttpRequest request, ControllerData data, SignedTokens tokens) =>
        SignInEndpoints.ClaimsOf(request, tokens) is { } claims
            ? (data.Users.Find(user => user.Username == (string?)claims["username"]), claims)
            : (null, null);

    /// <summary>
    /// The claims to keep in a new claims token: the answered claim suffix added, and the time of the
    /// second factor when it was given now.
    /// </summary>
    private static JsonObject Renewed(JsonObject claims, string? claimSuffix, bool secondFactor = true)
    {
        var renewed = (JsonObject)claims.DeepClone();
        if (claimSuffix != null)
        {
            renewed["claims"] = new JsonArray((renewed["claims"] as JsonArray ?? new JsonArray())
                .Select(claim => claim?.DeepClone()).Append(claimSuffix).ToArray());
        }

        if (secondFactor)
        {
            renewed["mfa"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        return renewed;
    }
}

public record OnBoardingOtpRequest(string? Otp, string? State);

public record OtpInitializeRequest(string? UserPassword, Guid ProviderId);

public record OtpRequest(string? ClaimSuffix, string? Otp, Guid ProviderId, string? State);

public record EnterPasswordRequest(string? ClaimSuffix, string? SamlResponse, string? IdToken, SignedDataRequest? SignedData,
    string? Password, string? ProviderId);
