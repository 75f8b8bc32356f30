/*
 * Keeps one current session and, when that session ends, swaps in a fresh waiting session, with
 * all state guarded by a single lock. TryRestartAsync decides whether a restart may begin, and
 * TransitionAsync disposes the old session, creates and installs a replacement, then activates it.
 * Callers that pass the same source while a restart is pending share one task. Close and
 * BlockAutomaticRestart stop later automatic restarts, and Close also makes IsCurrent and every
 * restart request return false.
 */
namespace Selnebex.Assist.Session;

internal sealed class SessionCycle<TSession>
    where TSession : class
{
    private readonly Func<TSession, Task> dispose;
    private readonly Func<TSession> create;
    private readonly Func<TSession, Task> activate;
    private readonly object gate = new();
    private TSession current;
    /// <summary>
    /// Task of the restart in progress: true once a new session is active, false when the restart
    /// was abandoned.
    /// </summary>
    private Task<bool>? transition;
    /// <summary>
    /// Set by BlockAutomaticRestart, Close and any failed transition; only an explicitly requested
    /// restart clears it.
    /// </summary>
    private bool automaticRestartBlocked;
    private bool closed;

    public SessionCycle(TSession initial, Func<TSession, Task> dispose, Func<TSession> create, Func<TSession, Task> activate)
    {
        this.dispose = dispose;
        this.create = create;
        this.activate = activate;
        current = initial;
    }

    public TSession Current
    {
        get { lock (gate) return current; }
    }

    public bool IsTransitioning
    {
        get
        {
            lock (gate) return transition is { IsCompleted: false };
        }
    }

    public bool IsCurrent(TSession source)
    {
        lock (gate)
            return !closed && ReferenceEquals(source, current);
    }

    public void BlockAutomaticRestart()
    {
        lock (gate)
            automaticRestartBlocked = true;
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            automaticRestartBlocked = true;
        }
    }

    public Task<bool> TryRestartAsync(TSession source, string endReason, bool explicitlyRequested = false)
    {
        lock (gate)
        {
            // An end event from a session that has already been replaced gets false, so it cannot
            // restart its successor.
            if (closed || !ReferenceEquals(source, current)) return Task.FromResult(false);
            // Duplicate end signals join the pending transition instead of disposing the same
            // session twice.
            if (transition is { IsCompleted: false }) return transition;
            // Automatic restarts need a reason accepted by CanReturnToWaiting, e.g. "viewer_ended"
            // passes but "expired" does not; explicit requests skip both checks.
            if (!explicitlyRequested && (automaticRestartBlocked || !SessionEndPresentation.CanReturnToWaiting(endReason))) return Task.FromResult(false);
            if (explicitlyRequested) automaticRestartBlocked = false;
            // TrySetResult can be called while the lock is held, so continuations are kept from
            // running inline there.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            transition = completion.Task;
            _ = TransitionAsync(source, completion);
            return completion.Task;
        }
    }

    private async Task TransitionAsync(TSession source, TaskCompletionSource<bool> completion)
    {
        try
        {
            await dispose(source);
            TSession waiting;
            lock (gate)
            {
                // Checked again after the dispose await, because Close, a block or another swap
                // may have happened meanwhile; no replacement is created then.
                if (closed || automaticRestartBlocked || !ReferenceEquals(source, current))
                {
                    completion.TrySetResult(false);
                    return;
                }
                // Creating and swapping under the lock makes IsCurrent(source) false at the moment
                // the new session becomes Current.
                waiting = create();
                current = waiting;
            }
            await activate(waiting);
            completion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            // A failure in dispose, create or activate refuses later automatic restarts until an
            // explicit request.
            BlockAutomaticRestart();
            completion.TrySetException(exception);
        }
    }
}
