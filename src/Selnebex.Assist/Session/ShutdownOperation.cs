/*
 * Runs a shutdown operation at most once, and every caller receives the same task that reflects
 * how that operation ended.
 */
namespace Selnebex.Assist.Session;

internal sealed class ShutdownOperation
{
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int started;

    public Task RunAsync(Func<Task> operation)
    {
        // Only the first caller, even across threads, starts its operation; the operations of
        // later callers are ignored.
        if (Interlocked.CompareExchange(ref started, 1, 0) == 0) _ = CompleteAsync(operation);
        return completion.Task;
    }

    private async Task CompleteAsync(Func<Task> operation)
    {
        try
        {
            await operation().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // Failures are stored in the shared task instead of escaping the unobserved
            // CompleteAsync task.
            completion.TrySetException(exception);
        }
    }
}
