/*
 * Accumulates per-frame capture, encode and send times along with byte counts. Once a window spans
 * at least two seconds, it returns averages, frame rate and bit rate, then opens a new window.
 */
namespace Selnebex.Assist.Capture;

/// <summary>Fenêtre d'au moins deux secondes des coûts capture, encodage et transmission.</summary>
internal sealed class VideoPerformanceWindow
{
    private TimeSpan? _startedAt;
    private int _frames;
    private long _bytes;
    private double _captureMs;
    private double _encodeMs;
    private double _sendMs;

    public VideoPerformanceSnapshot? Observe(
        TimeSpan startedAt,
        TimeSpan finishedAt,
        int bytes,
        TimeSpan captureTime,
        TimeSpan encodeTime,
        TimeSpan sendTime)
    {
        if (finishedAt < startedAt || bytes < 0 ||
            captureTime < TimeSpan.Zero || encodeTime < TimeSpan.Zero || sendTime < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(finishedAt));
        // The first observed frame's start time anchors the window until the next reset.
        _startedAt ??= startedAt;
        _frames++;
        _bytes += bytes;
        _captureMs += captureTime.TotalMilliseconds;
        _encodeMs += encodeTime.TotalMilliseconds;
        _sendMs += sendTime.TotalMilliseconds;
        var elapsed = (finishedAt - _startedAt.Value).TotalSeconds;
        // Example: 50 frames totalling 250,000 bytes over 2.5 s give 20 fps and 800,000 bit/s.
        // Under 2 s, null is returned and the totals keep growing.
        if (elapsed < 2) return null;
        // Averages are clamped to 0..10000 ms, frame rate to 0..60 and bit rate to 0..100,000,000,
        // and the doubles are rounded to two decimals.
        var snapshot = new VideoPerformanceSnapshot(
            Math.Round(Math.Clamp(_captureMs / _frames, 0, 10000), 2),
            Math.Round(Math.Clamp(_encodeMs / _frames, 0, 10000), 2),
            Math.Round(Math.Clamp(_sendMs / _frames, 0, 10000), 2),
            Math.Round(Math.Clamp(_frames / elapsed, 0, 60), 2),
            (long)Math.Clamp(_bytes * 8.0 / elapsed, 0, 100_000_000));
        Reset();
        // The next window starts at this frame's finish rather than at the next frame's start, so
        // no time is lost between windows.
        _startedAt = finishedAt;
        return snapshot;
    }

    public void Reset()
    {
        _startedAt = null;
        _frames = 0;
        _bytes = 0;
        _captureMs = _encodeMs = _sendMs = 0;
    }
}

/// <summary>Mesures de performances vidéo de la dernière fenêtre.</summary>
internal sealed record VideoPerformanceSnapshot(
    double CaptureMs,
    double EncodeMs,
    double SendMs,
    double Fps,
    long BitrateBps)
{
    public static VideoPerformanceSnapshot Empty { get; } = new(0, 0, 0, 0, 0);
}
