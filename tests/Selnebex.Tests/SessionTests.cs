/*
 * Tests for the session lifecycle. SessionCycle disposes the current session, creates a
 * replacement and activates it, allowing only one transition at a time; automatic restarts can be
 * blocked and closing refuses all of them. Through the injected delegates the tests record the
 * order of steps and can stall or fail disposal. The remaining tests cover the French end
 * messages, a shutdown that runs only once however many callers ask, and a startup that cancels a
 * branding refresh when the update check says to stop.
 */
using Selnebex.Assist.Session;

namespace Selnebex.Tests;

public sealed class SessionTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the log and the counter start empty every
    /// time.
    /// </summary>
    private readonly List<string> _log = [];
    private int _created;

    [Fact]
    public async Task CycleReplacesAnEndedSessionWithANewActiveWaitingOne()
    {
        var first = new object();
        var cycle = Cycle(first, _ => Task.CompletedTask);
        // "expired" does not trigger an automatic restart. "viewer_ended" does, disposing before
        // creating and activating.
        Assert.False(await cycle.TryRestartAsync(first, "expired"));
        Assert.True(await cycle.TryRestartAsync(first, "viewer_ended"));
        Assert.Equal(["dispose", "create 1", "activate"], _log);
        Assert.NotSame(first, cycle.Current);
        // The replacement is the only session the cycle still treats as current.
        Assert.True(cycle.IsCurrent(cycle.Current));
        // The ended session is no longer the current one, so it cannot restart again.
        Assert.False(await cycle.TryRestartAsync(first, "viewer_ended"));
    }

    [Fact]
    public async Task CycleRunsOneTransitionAtATime()
    {
        var first = new object();
        var disposing = new TaskCompletionSource();
        var cycle = Cycle(first, _ => disposing.Task);
        var restart = cycle.TryRestartAsync(first, "viewer_disconnected");
        // Disposal is waiting on the unfinished TaskCompletionSource, so the cycle stays
        // mid-transition.
        Assert.True(cycle.IsTransitioning);
        // Even an explicit request made during the transition gets the same Task back, so disposal
        // and creation are not repeated.
        Assert.Same(restart, cycle.TryRestartAsync(first, "viewer_ended", explicitlyRequested: true));
        disposing.SetResult();
        Assert.True(await restart);
        // Only one session was created.
        Assert.Equal(1, _created);
    }

    [Fact]
    public async Task CycleRestartsExplicitlyThroughABlockButNeverOnceClosed()
    {
        var first = new object();
        var cycle = Cycle(first, _ => Task.CompletedTask);
        cycle.BlockAutomaticRestart();
        // The block stops automatic restarts only.
        Assert.False(await cycle.TryRestartAsync(first, "viewer_ended"));
        Assert.True(await cycle.TryRestartAsync(first, "expired", explicitlyRequested: true));
        // The explicit restart cleared the block.
        Assert.True(await cycle.TryRestartAsync(cycle.Current, "viewer_ended"));
        cycle.Close();
        // Once closed, even the current session no longer counts as current.
        Assert.False(cycle.IsCurrent(cycle.Current));
        // Closing refuses explicit restarts as well.
        Assert.False(await cycle.TryRestartAsync(cycle.Current, "viewer_ended", explicitlyRequested: true));
    }

    [Fact]
    public async Task CycleCreatesNothingWhenBlockedDuringDispose()
    {
        var first = new object();
        var disposing = new TaskCompletionSource();
        var cycle = Cycle(first, _ => disposing.Task);
        var restart = cycle.TryRestartAsync(first, "viewer_ended");
        cycle.BlockAutomaticRestart();
        disposing.SetResult();
        // A block that arrives while disposal is pending prevents creation, and Current stays the
        // first session.
        Assert.False(await restart);
        Assert.Same(first, cycle.Current);
    }

    [Fact]
    public async Task CycleFailureReachesTheCallerAndBlocksLaterAutomaticRestarts()
    {
        var first = new object();
        var cycle = Cycle(first, _ => Task.FromException(new IOException("dispose")));
        await Assert.ThrowsAsync<IOException>(() => cycle.TryRestartAsync(first, "viewer_ended"));
        // The failed restart left automatic restarts blocked.
        Assert.False(await cycle.TryRestartAsync(first, "viewer_ended"));
    }

    [Fact]
    public void EndMessagesAreFrenchAndOnlyTechnicianEndingsReturnToWaiting()
    {
        Assert.Equal("Le technicien s’est déconnecté.", SessionEndPresentation.Describe("viewer_disconnected"));
        Assert.Equal("L’accès a été retiré. L’assistance est terminée.", SessionEndPresentation.Describe("consent_revoked"));
        Assert.Equal("La connexion a été interrompue. L’assistance est terminée.", SessionEndPresentation.Describe("network_lost"));
        // An unknown or null reason gets the generic message.
        Assert.Equal("Assistance terminée.", SessionEndPresentation.Describe(null));
        Assert.True(SessionEndPresentation.CanReturnToWaiting("viewer_ended"));
        Assert.False(SessionEndPresentation.CanReturnToWaiting("refused"));
        // Of the reasons tested, only "viewer_ended" returns to waiting; null does not.
        Assert.False(SessionEndPresentation.CanReturnToWaiting(null));
    }

    [Fact]
    public async Task ShutdownRunsOnlyTheFirstOperationAndEveryCallerGetsItsOutcome()
    {
        var shutdown = new ShutdownOperation();
        var running = new TaskCompletionSource();
        var calls = 0;
        var first = shutdown.RunAsync(() => { calls++; return running.Task; });
        var second = shutdown.RunAsync(() => { calls++; return Task.CompletedTask; });
        // The second caller waits on the first operation instead of running its own.
        Assert.False(second.IsCompleted);
        running.SetException(new InvalidOperationException("stop"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => second);
        // Both callers saw the same exception, and the second delegate never ran.
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task StartupCancelsTheBrandingRefreshWhenTheUpdateCheckSaysStop()
    {
        var cancelled = false;
        // Waits five seconds unless cancelled, recording the cancellation before rethrowing it.
        async Task Refresh(CancellationToken token)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
            catch (OperationCanceledException) { cancelled = true; throw; }
        }
        // The update check answering false makes RunAsync return false.
        Assert.False(await StartupPreparation.RunAsync(Refresh, _ => Task.FromResult(false), CancellationToken.None));
        // Set before the call returned, so the refresh did not outlive it.
        Assert.True(cancelled);
    }

    [Fact]
    public async Task StartupWaitsForTheRefreshAndPropagatesItsOtherFaults()
    {
        var refreshed = new TaskCompletionSource();
        var run = StartupPreparation.RunAsync(_ => refreshed.Task, _ => Task.FromResult(true), CancellationToken.None);
        // RunAsync does not complete while the refresh is still running.
        Assert.False(run.IsCompleted);
        refreshed.SetResult();
        Assert.True(await run);
        // A refresh fault other than cancellation still surfaces, even though the update check
        // says stop.
        await Assert.ThrowsAsync<IOException>(() => StartupPreparation.RunAsync(
            _ => Task.FromException(new IOException("branding")), _ => Task.FromResult(false), CancellationToken.None));
    }

    /// <summary>
    /// Builds a cycle whose delegates log each step. Each creation numbers itself by incrementing
    /// _created, and disposal runs the test's own delegate.
    /// </summary>
    private SessionCycle<object> Cycle(object first, Func<object, Task> dispose) => new(
        first,
        session => { _log.Add("dispose"); return dispose(session); },
        () => { _log.Add($"create {++_created}"); return new object(); },
        _ => { _log.Add("activate"); return Task.CompletedTask; });
}
