/*
 * Checks which moves between the idle, setup and profile phases are allowed, and how a ready
 * message queues setup. It uses states and a logic built from a TestHost's LogicFactory.
 */
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Xunit;

namespace Shared.Tests;

public class BusinessLogicTests
{
    [Fact]
    public async Task PhasesMoveIdleToSetupToProfileAndRefuseOtherMoves()
    {
        using var host = new TestHost();
        var logic = host.LogicFactory.CreateBusinessLogic(true);
        var idle = new IdleState(logic);
        var setup = new SetupState(logic);
        var profile = new ProfileState(logic);

        // Each call asks the first state whether it moves to the second. Of the pairs tried, idle
        // accepts itself and profile, setup accepts only profile, and profile accepts only setup.
        Assert.True(await idle.DoTransitionAsync(idle));
        Assert.True(await idle.DoTransitionAsync(profile));
        Assert.False(await setup.DoTransitionAsync(setup));
        Assert.False(await setup.DoTransitionAsync(idle));
        Assert.True(await setup.DoTransitionAsync(profile));
        Assert.False(await profile.DoTransitionAsync(profile));
        Assert.False(await profile.DoTransitionAsync(idle));
        Assert.True(await profile.DoTransitionAsync(setup));
    }

    [Fact]
    public async Task ReadyQueuesSetupOnlyFromIdleAndCleanStateDropsIt()
    {
        using var host = new TestHost();
        var statusProvider = host.LogicFactory.StatusProvider;
        var logic = host.LogicFactory.CreateBusinessLogic(true);
        var states = 0;
        statusProvider.OnSendCurrentState += () => Interlocked.Increment(ref states);
        await logic.WaitForReady();

        // Ready sends the state itself; the queued setup is then dropped before the loop runs.
        statusProvider.Ready(new ReadyParams());
        statusProvider.CleanState();
        var loop = Task.Run(logic.StartAsync);
        // The loop gets 600 ms to run. Exactly one send, the one Ready made itself, shows that
        // CleanState dropped the queued setup.
        await Task.Delay(600);
        Assert.Equal(1, states);

        // Applied by the loop, entering setup with nothing stored sends the state again.
        statusProvider.Ready(new ReadyParams());
        await Task.Delay(600);
        // More than two sends means the earlier one, this Ready's own send, and at least one more
        // from the loop entering setup.
        Assert.True(states > 2);

        // Shutdown ends the StartAsync loop, so the awaited task completes and the test does not
        // hang.
        logic.Shutdown();
        await loop;
    }
}
