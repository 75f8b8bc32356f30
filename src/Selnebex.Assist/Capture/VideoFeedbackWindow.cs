/*
 * Tracks frames sent to the peer but not yet acknowledged and limits how many may be outstanding.
 * Reserve queues a frame id under the current generation, Acknowledge drops it and earlier ones
 * while recording the round trip, and Sample reports whether capture may proceed and whether
 * latency looks congested. One lock guards all state, and ids restart at 1 after each reset.
 */
namespace Selnebex.Assist.Capture;

/// <summary>
/// État de congestion résolu pour les décisions live.
/// </summary>
internal sealed record VideoFeedbackState(
    bool Enabled,
    bool MayCapture,
    bool Congested,
    double RoundTripMs,
    int PendingFrames,
    int WindowFrames);

/// <summary>
/// Borne la capture sur les frames réellement affichées par le pair. Aucun accusé ou chronomètre
/// ne forme un credit : une capture n'est autorisée que dans la fenêtre bornée déjà observée.
/// </summary>
internal sealed class VideoFeedbackWindow
{
    private readonly object _gate = new();
    private readonly Queue<PendingFrame> _pending = new();
    private readonly int _framesPerSecond;
    private bool _enabled;
    private uint _generation;
    private uint _lastSent;
    private uint _lastAcknowledged;
    private double? _minimumRoundTripMs;
    private double? _roundTripMs;
    private TimeSpan _lastRecovery;

    public VideoFeedbackWindow(int framesPerSecond)
    {
        if (framesPerSecond is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(framesPerSecond));
        _framesPerSecond = framesPerSecond;
        _lastRecovery = TimeSpan.MinValue;
    }

    /// <summary>Active ou désactive le retour vidéo appuyé par le pair.</summary>
    public bool Configure(bool enabled)
    {
        lock (_gate)
        {
            if (_enabled == enabled) return false;
            _enabled = enabled;
            // This sets the generation to 0, which Reserve and Acknowledge reject, so a nonzero
            // BeginGeneration must follow before frames are tracked again.
            ClearPending(0);
            _roundTripMs = _minimumRoundTripMs = null;
            _lastRecovery = TimeSpan.MinValue;
            return true;
        }
    }

    /// <summary>Invalide immédiatement les accusés d'un flux précédent lors d'une resynchronisation.</summary>
    public void BeginGeneration(uint generation)
    {
        lock (_gate) ClearPending(generation);
    }

    public VideoFeedbackState Sample(TimeSpan now)
    {
        lock (_gate)
        {
            var window = WindowFrames();
            // Age of the oldest unacknowledged frame, floored at zero if now precedes its send
            // time.
            var oldest = _pending.Count == 0 ? 0 : Math.Max(0, (now - _pending.Peek().SentAt).TotalMilliseconds);
            var baseline = _minimumRoundTripMs ?? 0;
            // Congested when that age or the last round trip exceeds the lowest round trip seen by
            // more than 150 ms; for example, a 40 ms baseline with a frame pending for 200 ms
            // counts as congested.
            var congested = _enabled && (_pending.Count > 0 && oldest > baseline + 150d ||
                                         _roundTripMs is { } observed && observed > baseline + 150d);
            return new VideoFeedbackState(_enabled, !_enabled || _pending.Count < window, congested,
                _roundTripMs ?? 0, _pending.Count, window);
        }
    }

    public bool Reserve(uint generation, uint frameId, TimeSpan sentAt)
    {
        lock (_gate)
        {
            if (!_enabled) return true;
            // Ids must be strictly consecutive within the active nonzero generation; a gap or a
            // full window refuses the frame without changing state.
            if (generation == 0 || generation != _generation || frameId == 0 ||
                frameId != _lastSent + 1 || _pending.Count >= WindowFrames())
                return false;
            _lastSent = frameId;
            _pending.Enqueue(new PendingFrame(frameId, sentAt));
            return true;
        }
    }

    public bool Acknowledge(uint generation, uint frameId, TimeSpan receivedAt)
    {
        lock (_gate)
        {
            // Stale generations, ids never sent and ids already covered by a later acknowledgement
            // are ignored.
            if (!_enabled || generation == 0 || generation != _generation || frameId == 0 || frameId > _lastSent ||
                frameId <= _lastAcknowledged)
                return false;

            var frame = _pending.FirstOrDefault(candidate => candidate.FrameId == frameId);
            if (frame is null || receivedAt < frame.SentAt)
                return false;

            // Le récepteur traite un flux TCP ordonné : un accusé confirme aussi les frames antérieures.
            while (_pending.TryPeek(out var oldest) && oldest.FrameId <= frameId)
                _pending.Dequeue();

            _lastAcknowledged = frameId;
            _roundTripMs = (receivedAt - frame.SentAt).TotalMilliseconds;
            // The smallest round trip becomes the baseline for both congestion and window size.
            _minimumRoundTripMs = Math.Min(_minimumRoundTripMs ?? _roundTripMs.Value, _roundTripMs.Value);
            return true;
        }
    }

    public bool RecoverForKeyframe(TimeSpan now)
    {
        lock (_gate)
        {
            // Fires only when the window is full and at most once per second; TimeSpan.MinValue
            // means no recovery has happened yet.
            if (!_enabled || _pending.Count < WindowFrames() ||
                _lastRecovery != TimeSpan.MinValue && now - _lastRecovery < TimeSpan.FromSeconds(1))
                return false;
            _lastRecovery = now;
            // Resetting to generation 0 blocks reservations until a new generation begins.
            ClearPending(0);
            return true;
        }
    }

    /// <summary>
    /// The window holds the frames that fit in the best round trip plus two, kept between 3 and 8;
    /// for example, 100 ms at 30 fps gives 3 + 2 = 5, and with no measurement 0 + 2 is raised to 3.
    /// </summary>
    private int WindowFrames() =>
        (int)Math.Clamp(Math.Ceiling((_minimumRoundTripMs ?? 0) * _framesPerSecond / 1000d) + 2, 3, 8);

    private void ClearPending(uint generation)
    {
        _pending.Clear();
        _generation = generation;
        _lastSent = _lastAcknowledged = 0;
    }

    private sealed record PendingFrame(uint FrameId, TimeSpan SentAt);
}
