/*
 * Drives the app end to end through a UiClient on the host's socket. Each test runs RunUntilExit
 * on a background task, then checks three things: when the app starts sending state, when it
 * exits, and when its health check rebuilds the listener.
 */
using System.Diagnostics;
using Shared.Client.DeviceClaims;
using Xunit;

namespace Shared.Tests;

public class AppTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AppStaysIdleUntilReadyThenServesAndEndsOnQuit()
    {
        using var host = new TestHost(ClientType.Desktop);
        var states = 0;
        // Counts state sends, so the test can show that none happens before the UI says it is
        // ready.
        host.LogicFactory.StatusProvider.OnSendCurrentState += () => Interlocked.Increment(ref states);
        using var app = host.CreateApp();
        var running = Task.Run(app.RunUntilExit);

        using var ui = new UiClient(host.Socket);
        // A UI stays connected but not ready for half a second, and the count must still be zero
        // afterwards.
        await Task.Delay(500);
        Assert.Equal(0, states);
        await ui.CallAsync("ready", true);
        var model = await ui.ModelAsync(m => !m.GetProperty("loading").GetBoolean());
        Assert.Equal("Desktop", model.GetProperty("clientType").GetString());

        await ui.CallAsync("quit");
        // The run must end within the ten-second Wait after quit, or WaitAsync throws a
        // TimeoutException and fails the test.
        await running.WaitAsync(Wait);
    }

    [Fact]
    public async Task AppEndsTenSecondsAfterLosingItsUiUnlessOneReturns()
    {
        using var host = new TestHost(ClientType.Desktop);
        using var app = host.CreateApp();
        var running = Task.Run(app.RunUntilExit);
        using (var ui = new UiClient(host.Socket))
        {
            await ui.CallAsync("ready", true);
        }

        await Task.Delay(2_000);
        using (var ui = new UiClient(host.Socket))
        {
            await ui.CallAsync("setAutoSaml", true);
        }
        // The stopwatch starts only after the second UI has gone, so the asserted 9.5 to 12 s
        // window is measured from the last loss. The earlier loss, two seconds before, must not
        // count.
        var lost = Stopwatch.StartNew();

        await running.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.InRange(lost.Elapsed.TotalSeconds, 9.5, 12);
    }

    [Fact]
    public async Task HealthCheckRebuildsListenerOnlyWhenUiCannotBePinged()
    {
        using var host = new TestHost(ClientType.Desktop);
        using var app = host.CreateApp();
        _ = Task.Run(app.RunUntilExit);
        while (!File.Exists(host.Socket))
        {
            await Task.Delay(50);
        }

        // Before any UI has connected, the health check must recreate the deleted socket file,
        // because the next UiClient connects to that path.
        File.Delete(host.Socket);
        await app.RestartServiceListenerIfNeededAsync();
        using var ui = new UiClient(host.Socket);
        await ui.CallAsync("ready", true);

        // With a UI connected, the ping succeeds, so no rebuild happens: the file stays absent and
        // the existing connection still answers setAutoSaml.
        File.Delete(host.Socket);
        await app.RestartServiceListenerIfNeededAsync();
        Assert.False(File.Exists(host.Socket));
        Assert.True((await ui.CallAsync("setAutoSaml", true)).TryGetProperty("result", out _));
    }
}
