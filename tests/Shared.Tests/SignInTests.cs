/*
 * Runs sign-in from end to end. Each UI test starts a scripted controller from a JSON description
 * and starts the real service on a temporary data folder. It then acts as the UI over the socket,
 * calling methods and waiting for the setModel state that proves each step. Restart tests build a
 * second TestHost on the same folder, so remembered credentials carry over. Two tests build
 * LoginLogic directly over a counting fake login API and drive ProcessAsync with explicit times,
 * and one test checks claims token parsing alone.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Host;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests;

public class SignInTests
{
    /// <summary>
    /// GetString gives null for a JSON null, and the tests use a null username to mean that no one
    /// is signed in.
    /// </summary>
    private static string? Username(JsonElement model) => model.GetProperty("username").GetString();

    /// <summary>
    /// The login section is JSON null while no login prompt is shown, so the tests wait on
    /// ValueKind != Null to know that the prompt is up.
    /// </summary>
    private static JsonElement Login(JsonElement model) => model.GetProperty("login");

    /// <summary>
    /// Returns null when the login section itself is null, so it can be tried on any model without
    /// throwing; otherwise it gives errorMessage, which is null while the prompt has no error.
    /// </summary>
    private static string? LoginError(JsonElement model) =>
        Login(model).ValueKind == JsonValueKind.Null ? null : Login(model).GetProperty("errorMessage").GetString();

    /// <summary>
    /// The stand-in with one user of each kind of identity provider; the user certificates go to
    /// the client's data folder.
    /// </summary>
    private static Task<ControllerStandIn> StartControllerAsync(TestHost host) => ControllerStandIn.StartAsync($$"""
        {
          "identityProviders": [
            { "id": "7a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" },
            { "id": "7a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a02", "name": "external", "type": "Saml" },
            { "id": "7a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a03", "name": "card", "type": "Certificate" }
          ],
          "users": [
            { "username": "erin", "password": "erin-pw", "identityProvider": "local", "sites": [ "Lab", "Office" ] },
            { "username": "gina", "password": "gina-pw", "identityProvider": "external", "sites": [ "Office" ] },
            { "username": "hank", "password": "1234", "identityProvider": "card", "sites": [ "Lab" ] },
            { "username": "ivy", "password": "", "identityProvider": "card", "sites": [ "Lab" ] }
          ],
          "sites": [
            { "id": "3b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Lab", "routes": [ "10.30.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "git" ] },
            { "id": "3b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c02", "name": "Office", "routes": [ "10.40.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "web" ] }
          ],
          "gateways": [ { "name": "gw", "host": "127.0.0.1:18481" } ],
          "userCertificatesFolder": {{JsonSerializer.Serialize(Path.Combine(host.DataFolder, "certificates"))}}
        }
        """);

    /// <summary>
    /// A wrong password gives InvalidPassword. A right one, sent with the third argument true,
    /// survives a restart on the same data folder. Logout then clears both the remember flag and
    /// the stored credentials.
    /// </summary>
    [Fact]
    public async Task CredentialsSignInRefusesAWrongPasswordRemembersTheUserAndSignsOut()
    {
        // Using declarations are disposed in reverse order, so this host, which owns and deletes
        // the data folder, goes last, after the restarted host that only borrows it.
        using var host = new TestHost();
        using var controller = await StartControllerAsync(host);
        // Kept outside the first block because the final check looks up the stored credentials
        // under this profile id.
        string profileId;
        // A block rather than a using declaration, so the first service and its socket are gone
        // before the restarted host serves the same ui.sock path.
        using (var service = host.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(host.Socket);
            await ui.CallAsync("ready", true);
            await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));
            // The first model with a login prompt also carries the profile that the provided URL
            // selected.
            profileId = (await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null)).GetProperty("selectedProfile").GetString()!;

            await ui.CallAsync("loginCredentials", "erin", "wrong", false, false);
            // Waits for the first model that carries any error, then checks that it is the
            // invalid-password message.
            Assert.Equal(DisplayMessages.InvalidPassword, LoginError(await ui.ModelAsync(m => LoginError(m) != null)));
            // Removing the error and waiting until it is gone matters, because ModelAsync first
            // tries the newest kept model; a stale error model could otherwise satisfy a later
            // wait.
            await ui.CallAsync("removeLoginError");
            await ui.ModelAsync(m => LoginError(m) == null);

            // The third argument is true here, unlike the refused attempt, so these credentials
            // are the ones expected back after the restart.
            await ui.CallAsync("loginCredentials", "erin", "erin-pw", true, false);
            // erin is in both Lab and Office, so two sites show that the sign-in completed and the
            // entitlements arrived.
            var model = await ui.ModelAsync(m => m.GetProperty("sites").GetArrayLength() == 2);
            Assert.Equal("erin", Username(model));
            Assert.NotEqual("Idle", model.GetProperty("connectionStatus").GetString());
        }

        // Passing the existing folder makes this host a borrower: it reuses the stored profile and
        // credentials and does not delete the folder.
        using var restarted = new TestHost(dataFolder: host.DataFolder);
        using (var service = restarted.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(restarted.Socket);
            await ui.CallAsync("ready", true);
            // No sign-in is called here; the username can only come from the remembered
            // credentials.
            await ui.ModelAsync(m => Username(m) == "erin");

            await ui.CallAsync("logout");
            // Both conditions are awaited, because the user being cleared and the prompt coming
            // back may arrive as separate models.
            var model = await ui.ModelAsync(m => Username(m) == null && Login(m).ValueKind != JsonValueKind.Null);
            Assert.False(Login(model).GetProperty("rememberMe").GetBoolean());
            // Reads the storage files directly; null shows that logout removed the credentials
            // stored for this profile.
            Assert.Null(new FileSecureStorage(host.DataFolder).FetchCredentials(profileId));
        }
    }

    /// <summary>
    /// The test plays the browser: it fetches the SAML page, posts the provider's form itself, and
    /// follows the redirect back to the client.
    /// </summary>
    [Fact]
    public async Task ExternalSignInIsAnsweredToTheLocalServerAndSwitchingUserAsksAgain()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(host);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("external"));
        await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null);
        // With redirects off, the 303 answer can be asserted and its Location followed by hand;
        // the validator accepts any server certificate, so the local HTTPS endpoints can be
        // fetched.
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });

        // The sign-in link does not come in the model; it arrives as a separate samlLink
        // notification after the call.
        var page = await browser.GetStringAsync(await SamlLinkAsync(ui, "loginSaml"));
        // The RelayState sits in an HTML attribute, so it is decoded before being posted back; for
        // example, &amp; becomes &.
        var relayState = WebUtility.HtmlDecode(Regex.Match(page, "name=\"RelayState\" value=\"([^\"]*)\"").Groups[1].Value);
        var answer = await browser.PostAsync(controller.Url + "saml/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["provider"] = "external", ["RelayState"] = relayState, ["username"] = "gina", ["password"] = "gina-pw"
        }));
        // 303 See Other sends the browser on to the Location, and fetching that page is what
        // completes the sign-in on the client side.
        Assert.Equal(HttpStatusCode.SeeOther, answer.StatusCode);
        Assert.Contains("Signed in", await browser.GetStringAsync(answer.Headers.Location));
        // Waits for both conditions together: the user is set and the login prompt is closed.
        await ui.ModelAsync(m => Username(m) == "gina" && Login(m).ValueKind == JsonValueKind.Null);

        await ui.CallAsync("logout");
        await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null);
        // After logout, switchUserExternal sends a fresh link whose page holds a form again, so
        // the provider asks for credentials instead of reusing the previous user.
        Assert.Contains("<form", await browser.GetStringAsync(await SamlLinkAsync(ui, "switchUserExternal")));
    }

    /// <summary>
    /// Calls the method, then reads past its answer until a samlLink notification comes. ReadAsync
    /// still keeps any setModel it passes in Models, so later model waits can see them.
    /// </summary>
    private static async Task<string> SamlLinkAsync(UiClient ui, string method)
    {
        await ui.CallAsync(method);
        // The loop ends when ReadAsync returns null because the link closed; if no message comes,
        // ReadAsync throws after 10 s instead.
        while (await ui.ReadAsync() is { } message)
        {
            if (message.TryGetProperty("method", out var name) && name.GetString() == "samlLink")
            {
                return message.GetProperty("params").GetProperty("url").GetString()!;
            }
        }

        throw new IOException("No samlLink came.");
    }

    [Fact]
    public async Task CertificateSignInAsksForThePinAndRefusesAWrongOne()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(host);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("card"));
        // hank and ivy are both card users whose certificates sit in the data folder, hence two
        // entries.
        var certificates = Login(await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null)).GetProperty("certificates");
        Assert.Equal(2, certificates.GetArrayLength());
        // The thumbprint of hank's PEM certificate is how loginCertificate names the chosen
        // certificate.
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(host.DataFolder, "certificates", "hank.crt"))).Thumbprint;
        // Kept as a lambda so that the same check can serve as a wait predicate and inside
        // combined predicates.
        var showPin = (JsonElement m) => Login(m).GetProperty("showPinUi").GetBoolean();

        await ui.CallAsync("loginCertificate", certificate);
        await ui.ModelAsync(showPin);
        await ui.CallAsync("loginCertificatePinCancel");
        // Cancelling must close the PIN prompt and also end the authenticating state, not just
        // hide the prompt.
        await ui.ModelAsync(m => !showPin(m) && !Login(m).GetProperty("authenticating").GetBoolean());
        // Deleting ivy's file and then refreshing shows that the list is read again from the
        // folder: two entries become one.
        File.Delete(Path.Combine(host.DataFolder, "certificates", "ivy.crt"));
        await ui.CallAsync("loginCertificateRefresh");
        await ui.ModelAsync(m => Login(m).GetProperty("certificates").GetArrayLength() == 1);
        await ui.CallAsync("loginCertificate", certificate);
        await ui.ModelAsync(showPin);
        // hank's PIN is his password, 1234, so 9999 must be refused.
        await ui.CallAsync("loginCertificatePin", "9999");
        // The error must come while the PIN prompt is still shown, so the user can retry without
        // picking the certificate again.
        Assert.Equal(DisplayMessages.CertificateFailed, LoginError(await ui.ModelAsync(m => LoginError(m) != null && showPin(m))));
        await ui.CallAsync("loginCertificatePin", "1234");
        await ui.ModelAsync(m => Username(m) == "hank");
    }

    /// <summary>
    /// Through the start: while the controller does not answer, a password sign-in says so, and the
    /// automatic one with the remembered credentials is tried again until it answers.
    /// </summary>
    [Fact]
    public async Task AutoLoginWaitsForAnUnreachableControllerAndAManualOneSaysWhy()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(host);
        using (var service = host.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(host.Socket);
            await ui.CallAsync("ready", false);
            await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));
            await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null);
            // While paused, the controller does not answer, so the sign-in fails with a connection
            // error rather than a refusal.
            controller.Server.Paused = true;
            await ui.CallAsync("loginCredentials", "erin", "erin-pw", true, false);
            Assert.Equal(DisplayMessages.ControllerConnectionError, LoginError(await ui.ModelAsync(m => LoginError(m) != null)));

            controller.Server.Paused = false;
            // The same call succeeds once the controller answers again; the third argument is
            // true, so the credentials stay stored for the restart.
            await ui.CallAsync("loginCredentials", "erin", "erin-pw", true, false);
            await ui.ModelAsync(m => Username(m) == "erin");
        }

        // Paused before the restart, so the automatic sign-in with the remembered credentials
        // meets an unreachable controller first.
        controller.Server.Paused = true;
        using var restarted = new TestHost(dataFolder: host.DataFolder);
        using (var service = restarted.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(restarted.Socket);
            await ui.CallAsync("ready", true);
            await ui.ModelAsync(m => LoginError(m) == DisplayMessages.ControllerConnectionError);
            // No call follows the unpause: the username can only appear through the automatic
            // sign-in being tried again.
            controller.Server.Paused = false;
            await ui.ModelAsync(m => Username(m) == "erin");
        }
    }

    /// <summary>
    /// Through the start: a password sign-in cancelled before it completes leaves the login prompt.
    /// </summary>
    [Fact]
    public async Task CancelledPasswordSignInIsNotFinished()
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync(host);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));
        await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null);

        await ui.CallAsync("loginCredentials", "erin", "erin-pw", false, false);
        // Sent straight after the sign-in call, before it can complete.
        await ui.CallAsync("cancelLogin");
        // Gives a late completion of the cancelled sign-in time to change the state if it were not
        // really cancelled.
        await Task.Delay(TimeSpan.FromSeconds(3));
        // The call's answer loop reads every message sent before the answer, so Models[^1]
        // afterwards is the newest model.
        await ui.CallAsync("getEntitlements");
        Assert.Equal(("Idle", false), (ui.Models[^1].GetProperty("connectionStatus").GetString(),
            Login(ui.Models[^1]).GetProperty("authenticating").GetBoolean()));
    }

    /// <summary>
    /// unreachable gives a connection error and is retried, so there are 2 attempts. refused gives
    /// InvalidPassword and is not retried. cancelled gives a connection error but then cancels the
    /// automatic sign-in, so there is 1 attempt.
    /// </summary>
    [Theory]
    [InlineData("unreachable", 2)]
    [InlineData("refused", 1)]
    [InlineData("cancelled", 1)]
    public async Task AutoLoginIsTriedAgainOnlyWhileTheControllerIsUnreachable(string failure, int expectedAttempts)
    {
        using var host = new TestHost();
        // Stored under profile "p", the same id that CreateLoginLogic gives LoginLogic, so the
        // automatic sign-in finds these credentials.
        new FileSecureStorage(host.DataFolder).StoreCredentials(new Credentials("erin", new SecureBytes("erin-pw")), "p");
        var controllerLoginApi = new FakeControllerLoginApi(failure == "refused"
            ? new ErrorMessageException(DisplayMessages.InvalidPassword)
            : new IOErrorMessageException(DisplayMessages.ControllerConnectionError));
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var login = CreateLoginLogic(host, actionCenter, controllerLoginApi);

        // The fake fails its first attempt in every case, so the first pass at time 0 does not
        // sign in.
        Assert.False(await login.ProcessAsync(null, false, new Time(0)));
        if (failure == "cancelled")
        {
            actionCenter.CancelAutoLogin();
        }

        // A later time, 100, gives the retry a chance. A true result is expected only in the
        // unreachable case, where the second attempt succeeds.
        Assert.Equal(expectedAttempts == 2, await login.ProcessAsync(null, false, new Time(100)));
        // Counts every LoginAsync call, so the refused and cancelled cases prove that no second
        // attempt was made.
        Assert.Equal(expectedAttempts, controllerLoginApi.Attempts);
    }

    [Fact]
    public async Task SignOutErrorIsShownAndRemovedCredentialsAreNotUsed()
    {
        using var host = new TestHost();
        new FileSecureStorage(host.DataFolder).StoreCredentials(new Credentials("erin", new SecureBytes("erin-pw")), "p");
        var controllerLoginApi = new FakeControllerLoginApi(null);
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var login = CreateLoginLogic(host, actionCenter, controllerLoginApi);

        // Passes a sign-out error instead of running the automatic sign-in: a credentials prompt
        // is queued carrying that message, with RememberMe false and no username.
        Assert.False(await login.ProcessAsync(new ErrorMessage("Signed out after idle"), true, new Time(0)));
        var action = Assert.IsType<CredentialsLoginAction>(Assert.Single(actionCenter.GetPendingConsumerActions()));
        Assert.Equal(("Signed out after idle", false, null), (action.ErrorMessage?.Message, action.RememberMe, action.Username));
        // Zero attempts although credentials are stored under "p", so they were not used to sign
        // in again.
        Assert.Equal(0, controllerLoginApi.Attempts);
    }

    /// <summary>
    /// Builds the real LoginLogic on the host's folder with profile "p". No controller is started
    /// in the tests that use it, and the fake API answers the sign-in instead.
    /// </summary>
    private static LoginLogic CreateLoginLogic(TestHost host, ActionCenter actionCenter, IControllerLoginApi controllerLoginApi)
    {
        var loginData = new LoginData
        {
            ControllerUrl = new ControllerUrl(new Uri("https://127.0.0.1:18499/"), null),
            IdentityProvider = new CredentialProvider("local")
        };
        // One storage instance is shared by Setup and LoginLogic, and it reads the same folder
        // where the tests stored the credentials.
        var secureStorage = new FileSecureStorage(host.DataFolder);
        var setup = new Client.Logic.Components.Setup.Setup(secureStorage, new FileSettingsManager(host.DataFolder),
            new SessionCollection());
        return new LoginLogic(loginData, () => true, false, actionCenter, controllerLoginApi, secureStorage,
            new AppSettings(setup), "p");
    }

    /// <summary>
    /// A payload with jti parses, and its values come out. One without jti, or one that is not
    /// JSON, throws InvalidClaimsTokenException.
    /// </summary>
    [Theory]
    [InlineData("""{"jti":"c1","username":"erin","distinguishedName":"CN=erin","exp":4102444800}""", "erin")]
    [InlineData("""{"username":"erin","distinguishedName":"CN=erin"}""", null)]
    [InlineData("not json", null)]
    public void ClaimsTokenIsReadFromItsPayloadAndNeedsATokenId(string payload, string? username)
    {
        // Builds header.payload.signature with an empty JSON header, the payload in base64url, and
        // fixed third-segment text; the first case expects parsing to succeed with that segment.
        var token = $"{Base64Url.EncodeToString("{}"u8)}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload))}.c2ln";
        // A null username marks the cases that must be refused.
        if (username == null)
        {
            Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken(token));
            return;
        }

        var info = TokenParser.ParseClaimsToken(token).Info;
        // TokenId is expected to come from the payload's jti, here "c1".
        Assert.Equal((username, "CN=erin", "c1"), (info.Username, info.DistinguishedName, info.TokenId));
    }

    /// <summary>
    /// A controller login API whose first sign-in fails as given and whose next ones succeed.
    /// </summary>
    private sealed class FakeControllerLoginApi(Exception? firstFailure) : IControllerLoginApi
    {
        /// <summary>
        /// Counts every call, whether it failed or not.
        /// </summary>
        public int Attempts { get; private set; }

        /// <summary>
        /// Never raised.
        /// </summary>
        public event System.Action? OnCollectiveFailoverTriggered;

        /// <summary>
        /// Attempts is raised before the check, so only call 1 fails, and only when a failure was
        /// given; call 2 and later succeed. It returns a faulted task rather than throwing, so the
        /// failure shows where the task is awaited.
        /// </summary>
        public Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages) =>
            ++Attempts == 1 && firstFailure != null ? Task.FromException(firstFailure) : Task.CompletedTask;

        public bool IsControllerInitialized() => true;

        /// <summary>
        /// Members that no test needs throw NotSupportedException, so any call to them fails the
        /// test.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string? caFingerprint, string? identityProviderName,
            string? nextCaFingerprint, out IdentityProvider identityProvider, out string? newCertificate,
            out string? newCertificateFingerprint) => throw new NotSupportedException();

        public Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled) =>
            throw new NotSupportedException();

        public ProviderNameObject? GetProviderDetails(string? providerName) => throw new NotSupportedException();

        public IOtpSeed InitializeOnBoardingOtpSeed() => throw new NotSupportedException();

        /// <summary>
        /// Always reports DNS as answering.
        /// </summary>
        public Task<bool> IsDnsResponsive() => Task.FromResult(true);

        public void CleanUp()
        {
        }

        public void Dispose()
        {
        }
    }
}
