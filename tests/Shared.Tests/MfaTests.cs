/*
 * Tests the second-factor paths of sign-in end to end. Each test writes a data file with one
 * Credentials provider per kind of second factor, starts the controller and the service, and signs
 * in through a UiClient. It then answers the code, push or FIDO2 PIN prompt shown in the model's
 * login.otp object, first wrongly and then rightly. TOTP codes come from the controller library's
 * Totp helper at the current time, and push answers are posted to the controller's operator URL.
 * Later tests cover a second factor asked again as a pending action, and remedies sent by a
 * gateway through a VPN driver socket. The last test checks the token-renewal action directly on
 * UserActionLifeCycleLogic.
 */
using System.Net;
using System.Text.Json;
using ControllerStub.Otp;
using Host;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests;

public class MfaTests
{
    /// <summary>
    /// The TOTP secret configured for cid and also for dot. Tests derive codes from it rather than
    /// reading it from the model.
    /// </summary>
    private const string SecretOfCid = "JBFHX9CSUMMI2IFV";

    private static JsonElement Login(JsonElement model) => model.GetProperty("login");

    /// <summary>
    /// Returns the otp object only when a login form is shown and it asks for a second factor. A
    /// null login or a JSON null otp both give null, so this can be called on any model without
    /// throwing.
    /// </summary>
    private static JsonElement? LoginOtp(JsonElement model) =>
        Login(model).ValueKind == JsonValueKind.Object && Login(model).GetProperty("otp").ValueKind == JsonValueKind.Object
            ? Login(model).GetProperty("otp")
            : null;

    /// <summary>
    /// Reads errorMessage without checking for a null login, where GetProperty would throw. Every
    /// caller tests LoginOtp(m) != null first, and &amp;&amp; stops before this runs on a null
    /// login.
    /// </summary>
    private static string? LoginError(JsonElement model) => Login(model).GetProperty("errorMessage").GetString();

    /// <summary>
    /// The cast to JsonElement? makes FirstOrDefault return null when no action has the type. On
    /// the bare struct it would return default(JsonElement), which callers could not compare with
    /// null.
    /// </summary>
    private static JsonElement? Action(JsonElement model, string type) =>
        model.GetProperty("actions").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(a => a!.Value.GetProperty("type").GetString() == type);

    /// <summary>
    /// Computes the TOTP code for the current moment with the same helper the controller library
    /// provides.
    /// </summary>
    private static string Code(string secret) => Totp.Code(secret, DateTimeOffset.UtcNow);

    /// <summary>
    /// A provider for each second factor; cid already set up his codes, ben has not.
    /// </summary>
    private static Task<ControllerStandIn> StartControllerAsync(int tokenLifetimeSeconds = 3600) => ControllerStandIn.StartAsync($$"""
        {
          "identityProviders": [
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a02", "name": "otp", "type": "Credentials", "secondFactor": "Totp", "secondFactorLifetimeSeconds": 2 },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a03", "name": "radius", "type": "Credentials", "secondFactor": "Radius" },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a04", "name": "push", "type": "Credentials", "secondFactor": "Push" },
            { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a05", "name": "key-pin", "type": "Credentials", "secondFactor": "Fido2Pin" }
          ],
          "users": [
            { "username": "ann", "password": "ann-pw", "identityProvider": "local", "sites": [ "Lab" ] },
            { "username": "ben", "password": "ben-pw", "identityProvider": "otp", "sites": [ "Lab" ] },
            { "username": "cid", "password": "cid-pw", "identityProvider": "otp", "sites": [ "Lab" ], "otpSecret": "{{SecretOfCid}}" },
            { "username": "dot", "password": "dot-pw", "identityProvider": "radius", "sites": [ "Lab" ], "otpSecret": "{{SecretOfCid}}" },
            { "username": "eve", "password": "eve-pw", "identityProvider": "push", "sites": [ "Lab" ] },
            { "username": "fay", "password": "fay-pw", "identityProvider": "key-pin", "sites": [ "Lab" ] }
          ],
          "sites": [ { "id": "4b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Lab", "routes": [ "10.50.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "git" ] } ],
          "gateways": [ { "name": "gw", "host": "127.0.0.1:18661" } ],
          "tokenLifetimeSeconds": {{tokenLifetimeSeconds}}
        }
        """);

    /// <summary>
    /// Leaves the client at the point where the credentials are sent. It waits for the login entry
    /// to become non-null, meaning the form for the new profile, before loginCredentials. The
    /// password is always the user name plus -pw, as in the data file. The method does not wait for
    /// the result, and the caller owns and disposes the returned client.
    /// </summary>
    private static async Task<UiClient> SignInAsync(TestHost host, ControllerStandIn controller, string provider, string user)
    {
        var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", false);
        await ui.CallAsync("setProvidedUrl", controller.ProfileUrl(provider));
        await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null);
        await ui.CallAsync("loginCredentials", user, $"{user}-pw", false, false);
        return ui;
    }

    /// <summary>
    /// The stand-in's operator answers the push once it waits.
    /// </summary>
    private static async Task AnswerPushAsync(ControllerStandIn controller, string user, string answer)
    {
        using var operatorClient = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // The operator POST fails until the service has started a push for this user, so it is
        // retried every 100 ms. The assert stops the wait on the 101st failed post, after 100
        // delays, about ten seconds.
        for (var tries = 0; (await operatorClient.PostAsync($"{controller.Url}push/{user}/{answer}", null)).StatusCode != HttpStatusCode.OK; tries++)
        {
            Assert.True(tries < 100, "No push waited.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// One row per second factor. ben has no otpSecret, so the otp prompt must offer him a secret
    /// to set up. dot's radius challenge is answered with the secret configured for him.
    /// </summary>
    [Theory]
    [InlineData("otp", "ben")]
    [InlineData("radius", "dot")]
    [InlineData("push", "eve")]
    [InlineData("key-pin", "fay")]
    public async Task SignInAsksForTheSecondFactorAndRefusesAWrongAnswer(string provider, string user)
    {
        using var host = new TestHost();
        using var controller = await StartControllerAsync();
        using var service = host.CreateService();
        await service.StartService();
        using var ui = await SignInAsync(host, controller, provider, user);
        // The second-factor prompt is the login.otp object. What it carries depends on the
        // provider: a secret for a fresh TOTP setup, a push flag, or a PIN request.
        var otp = LoginOtp(await ui.ModelAsync(m => LoginOtp(m) != null))!.Value;

        switch (provider)
        {
            case "otp" or "radius":
                // For otp the secret comes from the prompt, since ben sets up his codes here. For
                // radius the test uses the secret dot has in the data file.
                var secret = provider == "otp" ? otp.GetProperty("secret").GetString()! : SecretOfCid;
                // The assertion runs both ways: the radius message must mention an authenticator
                // app, and the otp setup message must not.
                Assert.Equal(provider == "radius", otp.GetProperty("message").GetString()!.Contains("authenticator app"));
                // The wrong answer is 000000, unless that happens to be the current code, in which
                // case 111111 is sent. So the wrong answer can never equal the right one.
                await ui.CallAsync("loginMfaCode", Code(secret) == "000000" ? "111111" : "000000");
                // The two providers word the refusal differently. Waiting for LoginOtp as well as
                // the error checks that a wrong answer leaves the prompt open for another try.
                Assert.Equal("The " + (provider == "otp" ? "code is not valid." : "challenge was not answered."),
                    LoginError(await ui.ModelAsync(m => LoginOtp(m) != null && LoginError(m) != null)));
                await ui.CallAsync("loginMfaCode", Code(secret));
                break;
            case "push":
                Assert.True(otp.GetProperty("push").GetBoolean());
                await ui.CallAsync("loginMfaPush");
                // Refusing first and then sending a second loginMfaPush, which is approved, shows
                // that a refused push can be started again from the same prompt.
                await AnswerPushAsync(controller, user, "refuse");
                Assert.Equal("The push was refused.", LoginError(await ui.ModelAsync(m => LoginOtp(m) != null && LoginError(m) != null)));
                await ui.CallAsync("loginMfaPush");
                await AnswerPushAsync(controller, user, "approve");
                break;
            default:
                // The key takes its first PIN; at the next sign-in a wrong one is refused.
                Func<JsonElement, bool> pinRequired = m => LoginOtp(m)?.GetProperty("fido2PinRequired").GetBoolean() == true;
                await ui.CallAsync("loginMfaFido2");
                await ui.ModelAsync(pinRequired);
                await ui.CallAsync("loginMfaFido2Pin", "1357");
                // The first PIN both sets the key up and signs fay in.
                await ui.ModelAsync(m => m.GetProperty("username").GetString() == user && Login(m).ValueKind == JsonValueKind.Null);
                await ui.CallAsync("logout");
                // After logout the login form is back with no second-factor prompt, so the next
                // loginCredentials starts a new sign-in.
                await ui.ModelAsync(m => Login(m).ValueKind != JsonValueKind.Null && LoginOtp(m) == null);
                await ui.CallAsync("loginCredentials", user, $"{user}-pw", false, false);
                await ui.ModelAsync(m => LoginOtp(m) != null);
                await ui.CallAsync("loginMfaFido2");
                await ui.ModelAsync(pinRequired);
                // 0000 differs from the PIN 1357 set above and is refused with
                // FIDO2InvalidPinError. The prompt stays, so the right PIN can follow.
                await ui.CallAsync("loginMfaFido2Pin", "0000");
                Assert.Equal(DisplayMessages.FIDO2InvalidPinError, LoginError(await ui.ModelAsync(m => LoginOtp(m) != null && LoginError(m) != null)));
                await ui.CallAsync("loginMfaFido2Pin", "1357");
                break;
        }

        // Every branch must end signed in: the model names the user, and the login entry is null.
        await ui.ModelAsync(m => m.GetProperty("username").GetString() == user && Login(m).ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public async Task AnExpiredSecondFactorIsAskedForAgainWithoutSigningOut()
    {
        using var host = new TestHost();
        // The otp provider's secondFactorLifetimeSeconds of 2 is far shorter than the token
        // lifetime set here. So the second factor lapses while the session goes on.
        using var controller = await StartControllerAsync(tokenLifetimeSeconds: 62);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = await SignInAsync(host, controller, "otp", "cid");
        await ui.ModelAsync(m => LoginOtp(m) != null);
        await ui.CallAsync("loginMfaCode", Code(SecretOfCid));

        // Instead of a new login form, the lapse shows as a pending action of type otp. Its id
        // addresses the answers below.
        var id = Action(await ui.ModelAsync(m => Action(m, "otp") != null), "otp")!.Value.GetProperty("id").GetString();
        // 12345 is not a valid code, so the action stays and carries the error text.
        await ui.CallAsync("respondMfaCode", id, "12345");
        await ui.ModelAsync(m => Action(m, "otp")?.GetProperty("errorMessage").GetString() == "The code is not valid.");
        await ui.CallAsync("respondMfaCode", id, Code(SecretOfCid));
        // Once the right code is taken, the action goes away. The assertions check that the user
        // never left: still cid, with login still null.
        var model = await ui.ModelAsync(m => Action(m, "otp") == null);
        Assert.Equal("cid", model.GetProperty("username").GetString());
        Assert.Equal(JsonValueKind.Null, Login(model).ValueKind);
    }

    /// <summary>
    /// A gateway asks for the password, or for a second factor that the user sets up there and then.
    /// </summary>
    [Theory]
    [InlineData("password-authentication", "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "respondEnterPassword")]
    [InlineData("otp-authentication", "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a02", "respondMfaCode")]
    public async Task AGatewaysRemedyIsAnsweredInTheSession(string method, string providerId, string respond)
    {
        using var controller = await StartControllerAsync();
        using var host = new TestHost();
        // Created before the service, at driver.sock in the data folder. The test sends gateway
        // messages through its Server.
        using var driver = new VpnDriverStandIn(Path.Combine(host.DataFolder, "driver.sock"));
        using var service = host.CreateService();
        await service.StartService();
        using var ui = await SignInAsync(host, controller, "local", "ann");
        await ui.ModelAsync(m => m.GetProperty("connectionStatus").GetString() == "Connected");

        // The gateway message names the site, the remedy method and a JSON body. providerId is one
        // of the data file's provider ids: the local one for the password, the otp one for the
        // code. actionIdentifier r1 becomes the id of the action shown in the model.
        driver.Server.Command($$"""send Lab {{method}} {"message":"Confirm it is you","providerId":"{{providerId}}","claimSuffix":"lab","actionIdentifier":"r1"}""");
        var action = (await ui.ModelAsync(m => m.GetProperty("actions").GetArrayLength() == 1)).GetProperty("actions")[0];
        Assert.Equal("r1", action.GetProperty("id").GetString());
        // The password answer is ann's own. For otp-authentication ann has no configured secret,
        // so the code is made from the secret the action offers for setup.
        var answer = method == "password-authentication" ? "ann-pw" : Code(action.GetProperty("otp").GetProperty("secret").GetString()!);
        // The wrong answer follows the same 000000 or 111111 pick as above. For the password,
        // "ann-pw" never equals 000000.
        await ui.CallAsync(respond, "r1", answer == "000000" ? "111111" : "000000");
        await ui.ModelAsync(m => m.GetProperty("actions").EnumerateArray().Any(a => a.GetProperty("errorMessage").GetString() != null));
        await ui.CallAsync(respond, "r1", answer);
        // The accepted answer removes the action, and the connection is still Connected
        // afterwards.
        var model = await ui.ModelAsync(m => m.GetProperty("actions").GetArrayLength() == 0);
        Assert.Equal("Connected", model.GetProperty("connectionStatus").GetString());
    }

    /// <summary>
    /// A renewal asks the provider's kind of sign-in again; an empty password is asked for again.
    /// </summary>
    [Fact]
    public async Task ARenewalPromptHandsThePasswordToTheProviderThenRenews()
    {
        var actionCenter = new ActionCenter(new ShortcutHandler());
        var provider = new CredentialProvider("local") { Username = "ann" };
        // No service or controller runs here. The logic gets an ActionCenter to post actions into,
        // and LoginData naming a local credential provider for ann.
        using var logic = new UserActionLifeCycleLogic(actionCenter, null!,
            new LoginData { IdentityProvider = provider, ControllerUrl = new ControllerUrl(new Uri("https://127.0.0.1:18662/"), null) });
        var renewed = 0;
        // The consumable's callback counts renewals. Consuming it leaves exactly one pending
        // action, of type renewCredentials.
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => renewed++));
        var action = Assert.IsType<TokenRenewalAction>(Assert.Single(actionCenter.GetPendingConsumerActions()));
        Assert.Equal("renewCredentials", action.Type);

        // Submitting with no password set is refused with InvalidPassword. The callback is not
        // called, and the action stays pending with the error.
        action.Submit();
        await logic.ProcessAsync();
        Assert.Equal((0, DisplayMessages.InvalidPassword), (renewed, action.ErrorMessage?.Message));
        // With a password, the action hands it to the provider's Credentials, the renewal callback
        // runs once, and no action is left pending.
        action.Password = "ann-pw";
        action.Submit();
        await logic.ProcessAsync();
        Assert.Equal((1, "ann-pw", 0), (renewed, provider.Credentials?.Password, actionCenter.GetPendingConsumerActions().Count));
    }
}
