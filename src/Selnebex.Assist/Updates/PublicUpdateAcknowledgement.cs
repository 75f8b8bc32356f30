/*
 * Holds an event handle and the argument string that goes with it. Waits until that event is
 * signaled, the watched child process exits, or a timeout passes, whichever comes first. Disposing
 * it disposes the handle.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Selnebex.Assist.Updates;

[SupportedOSPlatform("windows")]
internal sealed class PublicUpdateAcknowledgement : IDisposable
{
    private readonly EventWaitHandle _waitHandle;

    public PublicUpdateAcknowledgement(EventWaitHandle waitHandle, string arguments)
    {
        _waitHandle = waitHandle;
        Arguments = arguments;
    }

    public string Arguments { get; }

    public bool WaitForChild(Process process, TimeSpan timeout)
    {
        // The deadline is in stopwatch ticks; the checked conversion throws OverflowException for
        // a timeout too large for a long.
        var deadline = Stopwatch.GetTimestamp() + checked((long)(timeout.TotalSeconds * Stopwatch.Frequency));
        do
        {
            if (_waitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
            {
                return true;
            }

            // The event is tested before HasExited on each pass, so a child that signals and then
            // exits still counts as acknowledged.
            if (process.HasExited)
            {
                return false;
            }
        }
        while (Stopwatch.GetTimestamp() < deadline);

        return false;
    }

    public void Dispose()
    {
        _waitHandle.Dispose();
    }
}
