/*
 * Runs signed-in sessions end to end. A controller is started from an in-memory data file, a
 * driver listens on a socket in the host's data folder, and the service runs, all driven through a
 * UiClient. Each test builds its controller with StartControllerAsync and its client with
 * Client.StartAsync against a profile URL. It then signs in and either waits on the UI model or
 * pushes gateway messages through the driver server's Command. Helpers flatten the model's JSON
 * into strings such as "Lab:up" or "reason:r1", so waits and assertions compare plain arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests;

/// <summary>
/// A signed-in session through the start, with the controller and VPN driver stand-ins.
/// </summary>
public class ConnectedTests
{
    private static string Status(JsonElement model) => model.GetProperty("connectionStatus").GetString()!;

    private static string? Username(JsonElement model) => model.GetProperty("username").GetString();

    /// <summary>
    /// When login is not a JSON object, for example null once signed in, there is no error to read
    /// and null is returned.
    /// </summary>
    private static string? LoginError(JsonElement model) => model.GetProperty("login") is { ValueKind: JsonValueKind.Object } login
        ? login.GetProperty("errorMessage").GetString()
        : null;

    /// <summary>
    /// Each site becomes "name:state", for example "Lab:up", so a whole list can be checked with
    /// one Equal or SequenceEqual.
    /// </summary>
    private static string[] Sites(JsonElement model) => model.GetProperty("sites").EnumerateArray()
        .Select(site => $"{site.GetProperty("name").GetString()}:{site.GetProperty("state").GetString()}").ToArray();

    /// <summary>
    /// Each pending action becomes "type:id". Tests recover the id with Split(':')[1].
    /// </summary>
    private static string[] Actions(JsonElement model) => model.GetProperty("actions").EnumerateArray()
        .Select(action => $"{action.GetProperty("type").GetString()}:{action.GetProperty("id").GetString()}").ToArray();

    private static string[] Apps(JsonElement model) => model.GetProperty("apps").EnumerateArray()
        .Select(app => app.GetProperty("id").GetString()!).ToArray();

    /// <summary>
    /// Matches on the type plus a colon, so "reason" matches "reason:r1" but not some other type
    /// that merely begins with "reason".
    /// </summary>
    private static bool HasAction(JsonElement model, string type) => Actions(model).Any(action => action.StartsWith(type + ":"));

    /// <summary>
    /// Two users, two sites on one gateway, and the given settings (camelCase JSON) of the data file.
    /// </summary>
    private static Task<ControllerStandIn> StartControllerAsync(string settings = "{}")
    {
        // erin has both sites with three entitlements: git on Lab, and web and mail on Office.
        // fred has only Lab, with one. Both sites name the same gateway, gw, and only Office
        // defines apps.
        var data = JsonNode.Parse("""
            {
              "identityProviders": [ { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" } ],
              "users": [
                { "username": "erin", "password": "erin-pw", "identityProvider": "local", "sites": [ "Lab", "Office" ] },
                { "username": "fred", "password": "fred-pw", "identityProvider": "local", "sites": [ "Lab" ] }
              ],
              "sites": [
                { "id": "4b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Lab", "routes": [ "10.30.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "git" ] },
                { "id": "4b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c02", "name": "Office", "routes": [ "10.40.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "web", "mail" ],
                  "apps": { "web": [ { "id": "portal", "displayName": "Portal", "uri": "https://portal.example/" },
                                     { "id": "shell", "displayName": "Shell", "uri": "ssh://10.40.0.5" } ] } }
              ],
              "gateways": [ { "name": "gw", "host": "127.0.0.1:18630" } ]
            }
            """)!.AsObject();
        // Each top-level property of settings replaces or adds the same key in data. DeepClone is
        // needed because a node that already has a parent in the settings object cannot be
        // attached to another.
        foreach (var (name, value) in JsonNode.Parse(settings)!.AsObject())
        {
            data[name] = value?.DeepClone();
        }

        return ControllerStandIn.StartAsync(data.ToJsonString());
    }

    /// <summary>
    /// The host as a service with its driver; the UI is ready and has added the profile link.
    /// </summary>
    private sealed class Client : IDisposable
    {
        private Client(TestHost host, VpnDriverStandIn driver, Shared.Service.ServiceApp service, UiClient ui)
        {
            Host = host;
            Driver = driver;
            Service = service;
            Ui = ui;
        }

        public TestHost Host { get; }
        public VpnDriverStandIn Driver { get; }
        public Shared.Service.ServiceApp Service { get; }
        public UiClient Ui { get; }

        public static async Task<Client> StartAsync(string profileUrl,
            Shared.Client.DeviceClaims.ClientType clientType = Shared.Client.DeviceClaims.ClientType.Headless)
        {
            var host = new TestHost(clientType);
            var driver = new VpnDriverStandIn(Path.Combine(host.DataFolder, "driver.sock"));
            var service = host.CreateService();
            await service.StartService();
            var ui = new UiClient(host.Socket);
            // StartAsync returns only once the model shows a login object, so SignInAsync can be
            // called straight away.
            await ui.CallAsync("ready", false);
            await ui.CallAsync("setProvidedUrl", profileUrl);
            await ui.ModelAsync(m => m.GetProperty("login").ValueKind != JsonValueKind.Null);
            return new Client(host, driver, service, ui);
        }

        public async Task<JsonElement> SignInAsync(string user)
        {
            // Waits for the login form first, so the call also works right after a logout. Each
            // user's password in the data file is "<user>-pw".
            await Ui.ModelAsync(m => m.GetProperty("login").ValueKind != JsonValueKind.Null);
            await Ui.CallAsync("loginCredentials", user, $"{user}-pw", false, false);
            // Returns the first model that is Connected with every listed site up. All is also
            // true for an empty site list.
            return await Ui.ModelAsync(m => Status(m) == "Connected" && Sites(m).All(site => site.EndsWith(":up")));
        }

        public void Dispose()
        {
            // Disposed in reverse order of creation, with the host last because its data folder
            // holds the driver's socket.
            Ui.Dispose();
            Service.Dispose();
            Driver.Dispose();
            Host.Dispose();
        }
    }

    [Fact]
    public async Task EachUserSeesTheStatesAndEntitlementsOfTheirOwnSites()
    {
        using var controller = await StartControllerAsync();
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));

        // erin must get both sites and 3 entitlements (1 + 2), and fred only Lab with 1. The
        // logout lets the same client sign in the next user.
        foreach (var (user, sites, entitlements) in new[] { ("erin", new[] { "Lab:up", "Office:up" }, 3), ("fred", new[] { "Lab:up" }, 1) })
        {
            Assert.Equal(sites, Sites(await client.SignInAsync(user)));
            var answer = (await client.Ui.CallAsync("getEntitlements")).GetProperty("result");
            Assert.Equal(entitlements, answer.EnumerateArray().Sum(site => site.GetProperty("entitlements").GetArrayLength()));
            await client.Ui.CallAsync("logout");
        }
    }

    /// <summary>
    /// The apps of an entitlement are shown; a web app opens as a web link, one of another scheme is
    /// reported as unsupported, an unknown id changes nothing, and a gateway's app-update replaces its
    /// site's apps.
    /// </summary>
    [Fact]
    public async Task AppShortcutsAreShownOpenedAndReplacedByTheGateway()
    {
        using var controller = await StartControllerAsync();
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));
        var ui = client.Ui;
        // Only Office defines apps, so erin sees its two web apps.
        Assert.Equal(["portal", "shell"], Apps(await client.SignInAsync("erin")));

        await ui.CallAsync("appTriggered", "portal");
        JsonElement message;
        // Other notifications may arrive first, so messages are read until the webLink call comes.
        do
        {
            message = (await ui.ReadAsync())!.Value;
        } while (!message.TryGetProperty("method", out var method) || method.GetString() != "webLink");
        Assert.Equal("https://portal.example/", message.GetProperty("params").GetProperty("url").GetString());

        // The unknown id is sent before shell. Single() below then proves it added no action of
        // its own, since exactly one action may be pending.
        await ui.CallAsync("appTriggered", "unknown");
        await ui.CallAsync("appTriggered", "shell");
        var shortcut = Actions(await ui.ModelAsync(m => HasAction(m, "unsupportedShortcut"))).Single().Split(':')[1];
        // Answering with the action's id clears it, and the wait then needs an empty action list.
        await ui.CallAsync("respondUnsupportedShortcut", shortcut);
        await ui.ModelAsync(m => Actions(m).Length == 0);

        // The driver delivers an app-update on Office's channel. The model must end up with only
        // wiki, so the update replaces the apps rather than adding to them.
        client.Driver.Server.Command("""send Office app-update {"apps":{"wiki":{"displayName":"Wiki","uri":"https://wiki.example/"}}}""");
        await ui.ModelAsync(m => Apps(m).SequenceEqual(["wiki"]));
    }

    [Fact]
    public async Task PromptsAreShownAndAnsweredAndAConfirmedMessageOfTheDayIsNotShownAgain()
    {
        // messageOfTheDay and passwordExpiresInDays each become an action after sign-in.
        using var controller = await StartControllerAsync("""{ "messageOfTheDay": "Maintenance tonight", "passwordExpiresInDays": 3 }""");
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));
        var ui = client.Ui;
        await client.SignInAsync("erin");
        await ui.ModelAsync(m => HasAction(m, "messageOfTheDay") && HasAction(m, "passwordExpiration"));

        await ui.CallAsync("respondMotd", "message-of-the-day");
        await ui.ModelAsync(m => !HasAction(m, "messageOfTheDay"));
        // One gateway message per site. Each actionIdentifier becomes the id of the action it
        // creates.
        client.Driver.Server.Command("""send Lab reason {"message":"Why?","actionIdentifier":"r1","claimSuffix":"why"}""");
        client.Driver.Server.Command("""send Office display-message {"message":"Hello","actionIdentifier":"m1"}""");
        await ui.ModelAsync(m => Actions(m).Contains("reason:r1") && Actions(m).Contains("displayMessage:m1"));
        // triggerUserActionBack on a pending reason must be answered without an error field.
        Assert.False((await ui.CallAsync("triggerUserActionBack", "r1")).TryGetProperty("error", out _));
        await ui.CallAsync("respondReason", "r1", "ticket 42");
        await ui.CallAsync("respondMessage", "m1");
        await ui.ModelAsync(m => !Actions(m).Contains("reason:r1") && !Actions(m).Contains("displayMessage:m1"));
        // m1 has already been answered, so answering it again must return an error.
        Assert.True((await ui.CallAsync("respondMessage", "m1")).TryGetProperty("error", out _));

        // After a fresh sign-in the password warning comes back, but the confirmed message of the
        // day must not.
        await ui.CallAsync("logout");
        await client.SignInAsync("erin");
        var model = await ui.ModelAsync(m => HasAction(m, "passwordExpiration"));
        Assert.False(HasAction(model, "messageOfTheDay"));
    }

    [Fact]
    public async Task TokensAreRenewedBeforeTheyExpireWithoutSigningInAgain()
    {
        // 61 s tokens are renewed when less than a minute is left, that is at once and again and again.
        using var controller = await StartControllerAsync("""{ "tokenLifetimeSeconds": 61 }""");
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));
        await client.SignInAsync("erin");

        // New tokens make the gateways take them (reconnecting) and the session stays signed in.
        await client.Ui.ModelAsync(m => Status(m) == "Reconnecting");
        var model = await client.Ui.ModelAsync(m => Status(m) == "Connected");
        // Still erin, so the renewal did not pass through a new sign-in.
        Assert.Equal("erin", Username(model));
    }

    [Fact]
    public async Task SuspendAndResumeTakeTheSitesDownAndUpAgain()
    {
        using var controller = await StartControllerAsync();
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));
        await client.SignInAsync("fred");

        // Suspending must show Lab disconnected and empty the driver's Deployed within Wait's ten
        // seconds.
        await client.Ui.CallAsync("suspend");
        var model = await client.Ui.ModelAsync(m => m.GetProperty("suspended").GetBoolean());
        Assert.Equal(new[] { "Lab:disconnected" }, Sites(model));
        Assert.True(Wait(() => client.Driver.Server.Deployed.Count == 0));

        await client.Ui.CallAsync("resume");
        // Resume must bring Lab back up while the same session stays signed in.
        await client.Ui.ModelAsync(m => !m.GetProperty("suspended").GetBoolean() && Sites(m).SequenceEqual(new[] { "Lab:up" }));
    }

    [Fact]
    public async Task AnIdleUserIsSignedOutAndToldWhyAtTheNextSignIn()
    {
        using var controller = await StartControllerAsync("""{ "inactivityTimeoutMinutes": 1, "networkInactivityTimeoutEnabled": true }""");
        using var client = await Client.StartAsync(controller.ProfileUrl("local"));
        // The localized text is compared directly with the login form's errorMessage.
        var warning = I18NHelper.Localize("Warning.SignOutAfterIdle");
        await client.Ui.CallAsync("loginCredentials", "fred", "fred-pw", false, false);
        // Either model may be seen first, so the wait accepts a connection or a warning that is
        // already shown.
        await client.Ui.ModelAsync(m => Status(m) == "Connected" || LoginError(m) == warning);

        // No traffic through the tunnels for two minutes.
        client.Driver.Server.Command("idle 120");
        // The warning appears on the login form and username is null, which shows that fred was
        // signed out.
        var model = await client.Ui.ModelAsync(m => LoginError(m) == warning);
        Assert.Null(Username(model));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PushedProfilesAreAppliedWhenForcedOrElseOnceAccepted(bool force)
    {
        // In a $$ raw string only {{...}} interpolates, so single braces stay literal JSON.
        using var controller = await StartControllerAsync($$"""
            { "profileSettings": { "controlledByAdmin": true, "force": {{(force ? "true" : "false")}}, "silent": false,
              "profiles": [ { "name": "Main", "identityProvider": "local" } ] } }
            """);
        // A Desktop client here, unlike the Headless default.
        using var client = await Client.StartAsync(controller.ProfileUrl("local"), Shared.Client.DeviceClaims.ClientType.Desktop);
        await client.SignInAsync("erin");
        // Without force, the pushed profile waits as a profileConfigurationUpdate action until the
        // UI accepts it.
        if (!force)
        {
            await client.Ui.ModelAsync(m => HasAction(m, "profileConfigurationUpdate"));
            await client.Ui.CallAsync("respondProfileConfigurationUpdate", "profile-configuration-update");
        }

        // In both cases the first profile becomes Main, marked controlledByAdmin, and erin stays
        // signed in.
        var model = await client.Ui.ModelAsync(m => m.GetProperty("profiles")[0].GetProperty("name").GetString() == "Main");
        Assert.True(model.GetProperty("profiles")[0].GetProperty("controlledByAdmin").GetBoolean());
        Assert.Equal("erin", Username(model));
    }

    /// <summary>
    /// The first controller pushes a profile group of itself and the second (under another host
    /// name, since CAs are kept per host); while it does not answer, the group falls back to the
    /// second, which offers to reconnect once the first answers again.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AProfileGroupFallsBackAndOffersToReconnectToItsPreferredProfile(bool reconnect)
    {
        using var fallback = await StartControllerAsync();
        // Replace changes only the host part, so the port is still the fallback controller's.
        var fallbackUrl = fallback.ProfileUrl("local").Replace("127.0.0.1", "localhost");
        using var preferred = await StartControllerAsync($$"""
            { "profileSettings": { "controlledByAdmin": true, "force": true, "profiles": [
              { "name": "First", "identityProvider": "local", "grouping": "g", "priority": 1 },
              { "name": "Second", "url": {{JsonSerializer.Serialize(fallbackUrl)}}, "grouping": "g", "priority": 2 } ] } }
            """);
        using var client = await Client.StartAsync(preferred.ProfileUrl("local"));
        var ui = client.Ui;
        await client.SignInAsync("erin");
        await ui.ModelAsync(m => m.GetProperty("profiles").GetArrayLength() == 2);
        // Finds the profile whose id equals selectedProfile. First throws if none matches.
        string SelectedName(JsonElement m) => m.GetProperty("profiles").EnumerateArray()
            .First(p => p.GetProperty("id").GetString() == m.GetProperty("selectedProfile").GetString()).GetProperty("name").GetString()!;

        // The preferred controller stops answering before the logout, so the group must switch to
        // Second.
        preferred.Server.Paused = true;
        await ui.CallAsync("logout");
        await ui.ModelAsync(m => SelectedName(m) == "Second");
        // It answers again before the next sign-in, which lets the reconnect offer appear once
        // erin is connected through Second.
        preferred.Server.Paused = false;
        await client.SignInAsync("erin");
        var offer = Actions(await ui.ModelAsync(m => HasAction(m, "reconnectFallbackProfile")))
            .First(action => action.StartsWith("reconnectFallbackProfile:")).Split(':')[1];

        // Both answers take the offer's id and must remove the action.
        await ui.CallAsync(reconnect ? "respondReconnectFallbackProfile" : "respondCancelReconnectFallbackProfile", offer);
        var model = await ui.ModelAsync(m => !HasAction(m, "reconnectFallbackProfile"));
        if (reconnect)
        {
            // Reconnecting selects First, which then shows its own login form.
            await ui.ModelAsync(m => SelectedName(m) == "First" && m.GetProperty("login").ValueKind != JsonValueKind.Null);
        }
        else
        {
            // Declining keeps Second selected and still connected.
            Assert.Equal(("Second", "Connected"), (SelectedName(model), Status(model)));
        }
    }

    /// <summary>
    /// A device script's output is the value of the claim that runs it; a changed value asks for
    /// new tokens.
    /// </summary>
    [Fact]
    public async Task DeviceClaimsAreTheOutputsOfTheirScriptsAndAChangeRenewsTheTokens()
    {
        // Exercises DeviceClaimsHandler on its own, without the controller or the driver.
        var handler = new DeviceClaimsHandler();
        var renewals = 0;
        handler.DeviceClaimsNeedUpdate += () => renewals++;
        var claims = new List<OnDemandClaimContract> { new() { Name = "disk", Command = "runScript", Arguments = { "disk.sh" } } };

        // Three rounds: the second repeats the first, and the third changes both checksum and
        // output. One renewal in all is asserted.
        foreach (var (checksum, output) in new[] { ("1", "encrypted"), ("1", "encrypted"), ("2", "plain") })
        {
            // The file callback gets the names to fetch and returns each with this round's
            // checksum and a base64 script that echoes the round's output.
            await handler.StartDeviceClaimsUpdateAsync(claims, new List<DeviceScriptChecksumContract> { new() { Name = "disk.sh", Checksum = checksum } },
                names => names.Select(name => new DeviceScriptFileContract
                {
                    Name = name, Checksum = checksum, Content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"echo {output}"))
                }).ToList());
            // The claim named "disk" must equal the script's output for the round, for example
            // "encrypted".
            Assert.Equal(output, handler.DeviceClaimsToken!.Claims["disk"]);
        }

        Assert.Equal(1, renewals);
    }

    /// <summary>
    /// Polls done every 50 ms on the calling thread for up to ten seconds. It returns false on
    /// timeout instead of throwing, so the caller asserts the result.
    /// </summary>
    private static bool Wait(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(50))
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }
        }

        return true;
    }
}
