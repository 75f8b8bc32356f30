/*
 * Starts a branding refresh and runs the update check alongside it, returning false when the check
 * says not to continue.
 */
namespace Selnebex.Assist.Session;

internal static class StartupPreparation
{
    public static async Task<bool> RunAsync(
        Func<CancellationToken, Task> refreshBranding,
        Func<CancellationToken, Task<bool>> checkForUpdates,
        CancellationToken cancellationToken)
    {
        // The linked source ends the refresh either with the caller's token or when this method
        // exits.
        using var refreshLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task refresh = refreshBranding(refreshLifetime.Token);
        try
        {
            if (!await checkForUpdates(cancellationToken).ConfigureAwait(false)) return false;
            await refresh.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return true;
        }
        finally
        {
            // On an early return or an exception, the refresh is cancelled and awaited so it does
            // not outlive the method; only the cancellation this causes is swallowed.
            refreshLifetime.Cancel();
            try { await refresh.ConfigureAwait(false); }
            catch (OperationCanceledException) when (refreshLifetime.IsCancellationRequested) { }
        }
    }
}
