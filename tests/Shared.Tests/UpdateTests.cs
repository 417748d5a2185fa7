/*
 * Tests client updates against a real dpkg. Each test builds a minimal Debian package with
 * dpkg-deb, and the scripted controller serves it as the client update. The tests check the full
 * path from sign-in to installation, the download cache keyed on ETag, and that only a whole
 * package is offered. The end-to-end test installs into the system's package database and purges
 * in finally.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Host;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Xunit;

namespace Shared.Tests;

public class UpdateTests
{
    /// <summary>
    /// The same name is used in the control file, the .deb file name, the status query and the
    /// purge, so all four must agree.
    /// </summary>
    private const string Package = "sec-update-test";

    /// <summary>
    /// The stand-in with one user, serving the update file.
    /// </summary>
    private static Task<ControllerStandIn> StartControllerAsync(string updateFile, bool force = false) =>
        ControllerStandIn.StartAsync($$"""
            {
              "identityProviders": [ { "id": "8a1d2c1e-3b7a-4f0e-9a51-0c7d1f2e3a01", "name": "local", "type": "Credentials" } ],
              "users": [ { "username": "erin", "password": "erin-pw", "identityProvider": "local", "sites": [ "Lab" ] } ],
              "sites": [ { "id": "4b0e8a4c-5d6f-4a1b-8c9d-1e2f3a4b5c01", "name": "Lab", "routes": [ "10.30.0.0/16" ], "gateways": [ "gw" ], "entitlements": [ "git" ] } ],
              "gateways": [ { "name": "gw", "host": "127.0.0.1:18701" } ],
              "clientUpdate": { "file": {{JsonSerializer.Serialize(updateFile)}}, "force": {{(force ? "true" : "false")}} }
            }
            """);

    /// <summary>
    /// A Debian package of no files, built with dpkg-deb.
    /// </summary>
    private static string BuildPackage(string folder, string version)
    {
        // Creates package/DEBIAN in one step; its parent is the package root that dpkg-deb builds.
        var root = Directory.CreateDirectory(Path.Combine(folder, "package", "DEBIAN")).Parent!.FullName;
        // Holds only the control fields and ships no files, so installing or purging it touches
        // nothing else.
        File.WriteAllText(Path.Combine(root, "DEBIAN", "control"), $"Package: {Package}\nVersion: {version}\n" +
            "Architecture: all\nMaintainer: Test <test@example.com>\nDescription: update test\n");
        // The file name has no version in it, so a rebuild replaces the served file in place; the
        // ETag test relies on this.
        var file = Path.Combine(folder, $"{Package}_all.deb");
        Assert.Equal(0, Run("dpkg-deb", "--build", root, file).ExitCode);
        return file;
    }

    private static (int ExitCode, string Output) Run(string program, params string[] arguments)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process.
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Prints only the Status field; for example, "install ok installed" after a successful
    /// install.
    /// </summary>
    private static string PackageStatus() => Run("dpkg-query", "--show", "--showformat=${Status}", Package).Output;

    /// <summary>
    /// Cast to nullable so FirstOrDefault gives null when no update prompt exists, rather than a
    /// default JsonElement.
    /// </summary>
    private static JsonElement? UpdatePrompt(JsonElement model) => model.GetProperty("actions").EnumerateArray()
        .Where(action => action.GetProperty("type").GetString() == "clientNewUpdate").Cast<JsonElement?>().FirstOrDefault();

    private static bool IsDownloaded(JsonElement model) =>
        UpdatePrompt(model) is { } prompt && !prompt.GetProperty("isDownloading").GetBoolean();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ASignedInUserGetsTheUpdateVerifiedAndInstalledWhenAnsweredOrForced(bool force)
    {
        using var host = new TestHost();
        // Built inside the host's folder, so Dispose removes it.
        using var controller = await StartControllerAsync(BuildPackage(host.DataFolder, "1.0"), force);
        try
        {
            using var service = host.CreateService();
            await service.StartService();
            using var ui = new UiClient(host.Socket);
            await ui.CallAsync("ready", false);
            await ui.CallAsync("setProvidedUrl", controller.ProfileUrl("local"));
            await ui.ModelAsync(m => m.GetProperty("login").ValueKind != JsonValueKind.Null);
            await ui.CallAsync("loginCredentials", "erin", "erin-pw", false, false);

            // Without force, the downloaded prompt must be answered before anything installs; with
            // force, installation follows with no answer.
            if (!force)
            {
                var prompt = UpdatePrompt(await ui.ModelAsync(IsDownloaded))!.Value;
                Assert.Equal(JsonValueKind.Null, prompt.GetProperty("errorMessage").ValueKind);
                await ui.CallAsync("respondClientUpdate", prompt.GetProperty("id").GetString());
                await ui.ModelAsync(m => UpdatePrompt(m) == null);
            }

            // dpkg tidies its database after an install, when a second read may miss the package.
            var status = "";
            // Polls at most 100 times, 100 ms apart, and status keeps the last output for the
            // assertion.
            for (var tries = 0; tries < 100 && (status = PackageStatus()) != "install ok installed"; tries++)
            {
                await Task.Delay(100);
            }

            Assert.Equal("install ok installed", status);
            // With force, no downloaded prompt is ever shown; without force, one must have been.
            Assert.Equal(!force, ui.Models.Any(IsDownloaded));
        }
        finally
        {
            // In finally, so a failed run does not leave the package installed.
            Run("dpkg", "--purge", Package);
        }
    }

    [Fact]
    public async Task TheSameETagIsNotDownloadedTwiceButAChangedOrDeletedFileIs()
    {
        var folder = Directory.CreateTempSubdirectory("sec-update").FullName;
        using var controller = await StartControllerAsync(BuildPackage(folder, "1.0"));
        // The downloads folder is passed with a trailing separator.
        var downloader = new FileDownloader(Path.Combine(folder, "downloads") + Path.DirectorySeparatorChar);
        // Collects the cachedFile flag of each completion in order, so each Download can be
        // matched to its result.
        var cached = Channel.CreateUnbounded<bool>();
        downloader.OnDownloadCompleted += (_, _, cachedFile) => cached.Writer.TryWrite(cachedFile);
        var nextAsync = () => cached.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        downloader.Download(controller.Server.UpdateUrl!, false);
        Assert.False(await nextAsync());
        // The same unchanged file a second time is expected to come from the cache.
        downloader.Download(controller.Server.UpdateUrl!, false);
        Assert.True(await nextAsync());
        // With the cached copy deleted, the next download must fetch again even though the ETag is
        // unchanged.
        File.Delete(Path.Combine(folder, "downloads", $"{Package}_all.deb"));
        downloader.Download(controller.Server.UpdateUrl!, false);
        Assert.False(await nextAsync());
        // Rebuilding as 2.0 changes the served file, so it is fetched again rather than taken from
        // the cache.
        BuildPackage(folder, "2.0");
        downloader.Download(controller.Server.UpdateUrl!, false);
        Assert.False(await nextAsync());
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("package", UpdateClientState.Complete)]
    [InlineData("truncated", UpdateClientState.Error)]
    [InlineData("missing", UpdateClientState.Error)]
    public async Task ADownloadIsOfferedOnlyWhenItIsAWholeDebianPackage(string file, UpdateClientState expected)
    {
        var folder = Directory.CreateTempSubdirectory("sec-update").FullName;
        var path = BuildPackage(folder, "1.0");
        if (file == "truncated")
        {
            // Drops the last 40 bytes, so the file no longer holds a whole package.
            File.WriteAllBytes(path, File.ReadAllBytes(path)[..^40]);
        }
        else if (file == "missing")
        {
            // Deleted before the controller starts, so the update URL has nothing to serve.
            File.Delete(path);
        }

        using var controller = await StartControllerAsync(path);
        var updateLogic = new LinuxVersionUpdateLogic(new FileSettingsManager(folder));
        var states = Channel.CreateUnbounded<UpdateClientState>();
        updateLogic.UpdateStateChanged += result => states.Writer.TryWrite(result.State);

        Assert.True(updateLogic.TriggerVersionUpdate(controller.Server.UpdateUrl!, false));
        // Downloading always comes first, even when the download later fails.
        Assert.Equal(UpdateClientState.Downloading, await states.Reader.ReadAsync());
        Assert.Equal(expected, await states.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        // A pending update remains only after a Complete download.
        Assert.Equal(expected == UpdateClientState.Complete, updateLogic.HasPendingVersionUpdate());
        Directory.Delete(folder, true);
    }
}
