/*
 * Exercises the service over its UI socket: starting without a UI, preferences that persist, log
 * export, one client at a time, and the refusals a web client gets. Each test starts a TestHost
 * and a service from it, and talks through a UiClient, reading result or error from each call's
 * JSON answer. Tests that check persistence start a second TestHost on the same data folder.
 */
using System.IO.Compression;
using System.Text.Json;
using Shared.Client.DeviceClaims;
using Shared.Debug;
using Xunit;

namespace Shared.Tests;

public class ServiceTests
{
    /// <summary>
    /// Upper bound for waits that would otherwise hang the test if the service never reaches the
    /// awaited state.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ServiceSetsUpWithoutUiServesReadyAndEndsOnQuit()
    {
        using var host = new TestHost();
        var setupStarted = new TaskCompletionSource();
        // Subscribed before the service starts so the first state send is not missed. That send
        // marks that setup has run.
        host.LogicFactory.StatusProvider.OnSendCurrentState += () => setupStarted.TrySetResult();
        var service = host.CreateService();
        // StartService(true) does not return until quit, so it runs on the thread pool, and the
        // test keeps the task to await later.
        var running = Task.Run(() => service.StartService(true));
        await setupStarted.Task.WaitAsync(Wait);

        using var ui = new UiClient(host.Socket);
        Assert.Equal(JsonValueKind.Null, (await ui.CallAsync("ready", true)).GetProperty("result").ValueKind);
        var model = await ui.ModelAsync(m => !m.GetProperty("loading").GetBoolean());
        Assert.Equal(0, model.GetProperty("profiles").GetArrayLength());
        Assert.Null(model.GetProperty("selectedProfile").GetString());

        await ui.CallAsync("quit");
        // Quit must end StartService, or the wait fails the test after ten seconds.
        await running.WaitAsync(Wait);
        service.Dispose();
        // Reads whatever is left until the connection closes and ReadAsync gives null.
        while (await ui.ReadAsync() != null)
        {
        }
    }

    [Theory]
    [InlineData("setAutoStart", "autoStart")]
    [InlineData("setAutoSaml", "autoSaml")]
    [InlineData("setKeepCredentials", "keepCredentials")]
    [InlineData("setPinCaching", "pinCaching")]
    [InlineData("setNoIntroMessage", "noIntroMessage")]
    public async Task PreferenceIsShownAndKeptAfterRestart(string method, string modelKey)
    {
        using var host = new TestHost();
        using (var service = host.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(host.Socket);
            await ui.CallAsync("ready", true);
            Assert.False((await ui.ModelAsync(_ => true)).GetProperty(modelKey).GetBoolean());
            // setNoIntroMessage takes no argument; the other setters take true.
            await ui.CallAsync(method, method == "setNoIntroMessage" ? Array.Empty<object>() : new object[] { true });
            await ui.ModelAsync(m => m.GetProperty(modelKey).GetBoolean());
        }

        using var restarted = new TestHost(dataFolder: host.DataFolder);
        using (var service = restarted.CreateService())
        {
            await service.StartService();
            using var ui = new UiClient(restarted.Socket);
            await ui.CallAsync("ready", true);
            Assert.True((await ui.ModelAsync(_ => true)).GetProperty(modelKey).GetBoolean());
        }
    }

    [Fact]
    public async Task SaveLogsAnswersZipHoldingTheLog()
    {
        using var host = new TestHost();
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);
        // Log is pointed at a logs folder in the data folder so that saveLogs has a log file to
        // pack.
        Log.Initialize(Path.Combine(host.DataFolder, "logs"));

        var path = (await ui.CallAsync("saveLogs")).GetProperty("result").GetString()!;

        using var zip = ZipFile.OpenRead(path);
        Assert.Contains(zip.Entries, entry => entry.Name == Log.LogFileName);
        // The archive is closed before the delete so the file is not held open; the using above
        // disposes it again at the end.
        zip.Dispose();
        File.Delete(path);
    }

    [Fact]
    public async Task SecondUiIsRefusedWhileFirstIsOpenAndReconnectIsServed()
    {
        using var host = new TestHost();
        using var service = host.CreateService();
        await service.StartService();
        using (var first = new UiClient(host.Socket))
        {
            await first.CallAsync("ready", true);
            using var second = new UiClient(host.Socket);
            // While the first client is connected, a second one is refused, and its call fails
            // with IOException.
            await Assert.ThrowsAsync<IOException>(() => second.CallAsync("ready", true));
            await first.CallAsync("setAutoSaml", true);
        }

        // The pause gives the service time to notice the first client's disconnect before a new
        // client connects.
        await Task.Delay(300);
        using var again = new UiClient(host.Socket);
        // The new client is served even without ready: its call returns a result.
        Assert.True((await again.CallAsync("setAutoSaml", false)).TryGetProperty("result", out _));
    }

    [Fact]
    public async Task ErrorsCarryNoStackTraceAndWebClientIsRefused()
    {
        using var host = new TestHost(ClientType.Web);
        using var service = host.CreateService();
        await service.StartService();
        using var ui = new UiClient(host.Socket);

        // A failing call's error must carry no data member, where a stack trace would otherwise
        // appear.
        var failed = (await ui.CallAsync("respondMotd", "none")).GetProperty("error");
        Assert.False(failed.TryGetProperty("data", out _));
        // Every call listed must be refused with code -10 and Not allowed. The final assertion
        // shows the refused setAutoStart left AutoStart false.
        foreach (var (method, args) in new (string, object?[])[]
                 {
                     ("setAutoStart", [true]), ("setPinCaching", [true]), ("removeProfile", ["p"]),
                     ("setProvidedUrl", ["https://x"]), ("validateUrl", ["https://x"]), ("setMimeUrl", ["https://x", true]),
                     ("suspend", []), ("resume", []), ("quit", [])
                 })
        {
            var error = (await ui.CallAsync(method, args)).GetProperty("error");
            Assert.Equal(-10, error.GetProperty("code").GetInt32());
            Assert.Equal("Not allowed", error.GetProperty("message").GetString());
            Assert.False(error.TryGetProperty("data", out _));
        }
        Assert.False(host.LogicFactory.StatusProvider.AppSettings.AutoStart);
    }
}
