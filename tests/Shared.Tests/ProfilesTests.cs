/*
 * Checks profile handling through a UiClient against the in-process controller, and also the link
 * parser and profile comparison on their own. The end-to-end tests start a TestHost and the
 * service, and add profiles with setProvidedUrl, setMimeUrl or settings written into the data
 * folder before start. They then read profile names and the selected id from the model, and a
 * second TestHost on the same data folder shows what survives a restart. The unit tests feed links
 * to UrlFormatter.ValidateControllerUrl against a list of managed CA fingerprints, and run the
 * Select extension methods on hand-built profiles.
 */
using System.Text.Json;
using Host;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Url;
using Xunit;

namespace Shared.Tests;

public class ProfilesTests
{
    private static string? Selected(JsonElement model) => model.GetProperty("selectedProfile").GetString();

    private static string[] Names(JsonElement model) =>
        model.GetProperty("profiles").EnumerateArray().Select(profile => profile.GetProperty("name").GetString()!).ToArray();

    /// <summary>
    /// An answer carries either result or error. This gives the error's message, or null when the
    /// call succeeded.
    /// </summary>
    private static string? Error(JsonElement answer) =>
        answer.TryGetProperty("error", out var error) ? error.GetProperty("message").GetString() : null;

    [Fact]
    public async Task ProfilesAreAddedSwitchedRemovedAndKeptAfterRestart()
    {
        using var controller = await ControllerStandIn.StartAsync();
        using var host = new TestHost();
        string localId;
        using (var service = host.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(host.Socket);
            await ui.CallAsync("ready", true);

            Assert.Null(Error(await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"))));
            var model = await ui.ModelAsync(m => Selected(m) != null);
            Assert.Equal(new[] { "127.0.0.1-local" }, Names(model));
            Assert.False(model.GetProperty("shouldAutoLogin").GetBoolean());
            localId = Selected(model)!;

            // setMimeUrl takes the name from the profileName parameter, and its second argument,
            // true, shows up as shouldAutoLogin. The new profile becomes the selected one, which
            // is why the wait is for a selection other than localId.
            Assert.Null(Error(await ui.CallAsync("setMimeUrl", controller.ProfileUrl("external") + "&profileName=Work", true)));
            model = await ui.ModelAsync(m => Selected(m) != localId);
            Assert.Equal(new[] { "127.0.0.1-local", "Work" }, Names(model));
            Assert.True(model.GetProperty("shouldAutoLogin").GetBoolean());
            var workId = Selected(model)!;

            await ui.CallAsync("setProfile", localId);
            await ui.ModelAsync(m => Selected(m) == localId);
            await ui.CallAsync("removeProfile", workId);
            await ui.ModelAsync(m => Names(m).Length == 1);
            // Removal also reaches secure storage: only the local profile's id remains stored.
            Assert.Equal(new[] { localId }, new FileSecureStorage(host.DataFolder).FetchProfileIds());
        }

        // The first service is disposed at the end of the using block above. A new TestHost on the
        // same data folder then loads what was stored, and the selection is kept too.
        using var restarted = new TestHost(dataFolder: host.DataFolder);
        using (var service = restarted.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(restarted.Socket);
            await ui.CallAsync("ready", true);
            Assert.Equal(new[] { "127.0.0.1-local" }, Names(await ui.ModelAsync(m => Selected(m) == localId)));
        }
    }

    [Theory]
    [InlineData("validateUrl", "good", null)]
    [InlineData("validateUrl", "malformed", "The profile link is not valid.")]
    [InlineData("setProvidedUrl", "wrongFingerprint", "The server certificate is not trusted.")]
    [InlineData("setProvidedUrl", "unknownProvider", "The identity provider is not valid.")]
    public async Task LinkIsCheckedWhenValidatedOrAdded(string method, string link, string? expectedError)
    {
        using var controller = await ControllerStandIn.StartAsync();
        // malformed has a four-digit caFingerprint that fails the format check. wrongFingerprint
        // swaps the link's real fingerprint for 64 zeros, so the link is well formed but names
        // another CA. nobody is a provider missing from the sample data.
        var url = link switch
        {
            "malformed" => controller.Url + "?identityProviderName=local&caFingerprint=12ab",
            "wrongFingerprint" => controller.ProfileUrl("local").Replace(controller.CaFingerprint, new string('0', 64)),
            "unknownProvider" => controller.ProfileUrl("nobody"),
            _ => controller.ProfileUrl("local")
        };
        using var host = new TestHost();
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", true);

        Assert.Equal(expectedError, Error(await ui.CallAsync(method, url)));
        // Whether the call only checked the link or tried to add it, no profile is left in the
        // model.
        Assert.Empty(Names(await ui.ModelAsync(_ => true)));
    }

    [Fact]
    public async Task DefaultProfilesAndLegacyControllerUrlAreMigratedAtStart()
    {
        using var controller = await ControllerStandIn.StartAsync();
        using var host = new TestHost();
        // Both settings are written to the data folder before the service starts: two default
        // profile entries, one of them not a link at all, and a single ControllerUrl.
        _ = new FileSettingsManager(host.DataFolder)
        {
            DefaultProfiles = new List<string> { controller.ProfileUrl("external") + "&profileName=Default", "not a link" },
            ControllerUrl = new Uri(controller.ProfileUrl("local"))
        };
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", true);

        var model = await ui.ModelAsync(m => Selected(m) != null);
        // The valid default comes first and the profile made from ControllerUrl second, and that
        // second profile is selected. The invalid entry does not stop the others, but the model
        // reports InvalidControllerUrl as the setup error.
        Assert.Equal(new[] { "Default", "127.0.0.1-local" }, Names(model));
        Assert.Equal(model.GetProperty("profiles")[1].GetProperty("id").GetString(), Selected(model));
        Assert.Equal(DisplayMessages.InvalidControllerUrl, model.GetProperty("setupError").GetString());
    }

    /// <summary>
    /// With the CA kept from an earlier profile, an unreachable controller fails past the CA step: each link is
    /// still tried and the failure is shown.
    /// </summary>
    [Fact]
    public async Task MigrationTriesEveryLinkAndSaysWhyWhileTheControllerIsUnreachable()
    {
        using var controller = await ControllerStandIn.StartAsync();
        using var host = new TestHost();
        new FileSecureStorage(host.DataFolder).StoreCaCertificate("127.0.0.1", controller.Server.Certificates.CaBase64);
        _ = new FileSettingsManager(host.DataFolder)
        {
            DefaultProfiles = new List<string> { controller.ProfileUrl("external") },
            ControllerUrl = new Uri(controller.ProfileUrl("local"))
        };
        // Paused is set before the service starts, so migration runs while the controller is
        // unreachable.
        controller.Server.Paused = true;
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", true);

        var model = await ui.ModelAsync(m => m.GetProperty("setupError").ValueKind != JsonValueKind.Null);
        // The setup error names the host, and neither link became a profile.
        Assert.Contains("127.0.0.1", model.GetProperty("setupError").GetString());
        Assert.Empty(Names(model));
    }

    /// <summary>
    /// A 64-digit lowercase hex fingerprint, the form the parser hands back. It is used both as a
    /// valid caFingerprint and as the managed fingerprint in the rules test.
    /// </summary>
    private const string Fingerprint = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// A full valid profile link with the Okta provider and no caFingerprint. Rule cases append
    /// parameters to it.
    /// </summary>
    private const string Host = "https://ctl.example.com/?identityProviderName=Okta";

    [Fact]
    public void ProfileLinkGivesTheControllerAndItsSettings()
    {
        // Path /x and the query are dropped while the port stays. The uppercase fingerprint comes
        // back lowercase, profileName is decoded from My%20VPN, and spa passes through as given.
        // With no nextCaFingerprint, that field is null. The empty list means no fingerprint is
        // managed.
        var uri = UrlFormatter.ValidateControllerUrl("https://ctl.example.com:8443/x?caFingerprint=" +
            Fingerprint.ToUpperInvariant() + "&identityProviderName=Okta&profileName=My%20VPN&spa=on", [], out var config);
        Assert.Equal("https://ctl.example.com:8443/", uri.AbsoluteUri);
        Assert.Equal((Fingerprint, null, "Okta", "My VPN", "on"),
            (config.CaFingerprint, config.NextCaFingerprint, config.IdentityProviderName, config.ProfileName, config.Spa));
    }

    /// <summary>
    /// Each case is checked against one managed fingerprint. A link without a fingerprint, or with
    /// a different one, passes. http, a bare host, a missing identityProviderName, a four-digit
    /// fingerprint and a non-hex nextCaFingerprint are invalid. The managed fingerprint written in
    /// uppercase is matched regardless of case and refused as administrator-managed.
    /// </summary>
    [Theory]
    [InlineData(Host, null)]
    [InlineData(Host + "&caFingerprint=ffff456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", null)]
    [InlineData("http://ctl.example.com/?identityProviderName=Okta", "The profile link is not valid.")]
    [InlineData("ctl.example.com", "The profile link is not valid.")]
    [InlineData("https://ctl.example.com/?caFingerprint=" + Fingerprint, "The profile link is not valid.")]
    [InlineData(Host + "&caFingerprint=0123", "The profile link is not valid.")]
    [InlineData(Host + "&nextCaFingerprint=xyz", "The profile link is not valid.")]
    [InlineData(Host + "&caFingerprint=0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF",
        "Profiles are managed by your administrator.")]
    public void ProfileLinkRules(string url, string? expectedError)
    {
        var error = Record.Exception(() => UrlFormatter.ValidateControllerUrl(url, new[] { Fingerprint }, out _));
        // Record.Exception gives null when nothing is thrown. Any exception type other than
        // UrlException fails IsType.
        Assert.Equal(expectedError, error == null ? null : Assert.IsType<UrlException>(error).UserFriendlyError);
    }

    [Fact]
    public void PushedProfilesAreComparedWithTheStoredOnes()
    {
        var controller = new ControllerUrl(new Uri("https://ctl.example.com/"), null);
        // A and B share controller and fingerprint, but A has Fingerprint as its sixth argument
        // and B has null. The results below show A treated as pushed and B as added by the user.
        var managed = new Profile("A", controller, Fingerprint, new CredentialProvider("local"), 0, Fingerprint, null);
        var userAdded = new Profile("B", controller, Fingerprint, new SamlProvider("external"), 0, null, null);
        var other = new Profile("C", new ControllerUrl(new Uri("https://other.example.com/"), null), null,
            new CredentialProvider("local"), 0, null, null);
        var existing = new List<Profile> { managed, userAdded, other };
        var pushed = new List<ProfileConfiguration>
        {
            new("A renamed", controller, Fingerprint, "LOCAL"),
            new("D", controller, Fingerprint, "certificate")
        };
        var collective = new ConfiguringCollectiveIdentifier(Fingerprint, "ctl.example.com");

        // A renamed matches A although its name and the case of LOCAL differ, so only D is new.
        // The match does not go by profile name, and it ignores the case of the provider name.
        Assert.Equal(new[] { "D" }, pushed.SelectNewProfiles(existing).Select(p => p.Name));
        // The matched pushed profile is the one to update, carrying its new name.
        Assert.Equal(new[] { "A renamed" }, pushed.SelectProfilesToBeUpdated(existing, Fingerprint).Select(p => p.Name));
        // B counts as added by the user for this collective. C has another controller, so it is
        // not counted.
        Assert.Equal(new[] { "B" }, existing.SelectProfilesAddedByUser(collective).Select(p => p.Name));
        Assert.Empty(existing.SelectRemovedProfiles(pushed, Fingerprint));
        // With both pushed profiles present, nothing is removed. Dropping A renamed from the push
        // makes A removed, while B, added by the user, stays.
        Assert.Equal(new[] { "A" }, existing.SelectRemovedProfiles(pushed.Skip(1).ToList(), Fingerprint).Select(p => p.Name));
    }
}
