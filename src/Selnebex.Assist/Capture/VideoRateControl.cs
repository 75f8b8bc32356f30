/*
 * Keeps a bitrate between 1.5 Mbit/s and a ceiling based on resolution. Sample cuts the rate under
 * congestion and raises it after calm periods, returning the new value, or 0 when nothing changed
 * or before Configure has run.
 */
namespace Selnebex.Assist.Capture;

/// <summary>Adapte conservativement le débit d'une vidéo déjà sélectionnée.</summary>
internal sealed class VideoRateControl
{
    private const int MinimumBitrate = 1_500_000;
    private int _ceiling;
    private int _bitrate;
    private TimeSpan _lastChange;
    private TimeSpan _lastCongestion;

    public int Bitrate => _bitrate;

    public int Configure(int width, int height, TimeSpan now)
    {
        // Up to 1920×1080 pixels the ceiling is 6 Mbit/s, and above that it is 12 Mbit/s.
        // Configuring again with the same ceiling keeps the current bitrate.
        var ceiling = (long)width * height <= 1920L * 1080 ? 6_000_000 : 12_000_000;
        if (ceiling != _ceiling)
        {
            _ceiling = _bitrate = ceiling;
            _lastChange = _lastCongestion = now;
        }
        return _bitrate;
    }

    public int Sample(TimeSpan now, VideoFeedbackState feedback)
    {
        if (_ceiling == 0 || !feedback.Enabled) return 0;
        if (feedback.Congested)
        {
            _lastCongestion = now;
            if (now - _lastChange >= TimeSpan.FromSeconds(1))
                return Change(Math.Max(MinimumBitrate, _bitrate * 3 / 4), now);
        }
        else if (feedback.RoundTripMs > 0 &&
            now - _lastCongestion >= TimeSpan.FromSeconds(8) &&
            now - _lastChange >= TimeSpan.FromSeconds(4))
        {
            // An increase needs a positive round trip, 8 s without congestion and 4 s since the
            // last change. For example, 3,000,000 + max(250,000, 300,000) = 3,300,000, capped at
            // the ceiling.
            return Change(Math.Min(_ceiling, _bitrate + Math.Max(250_000, _bitrate / 10)), now);
        }
        return 0;
    }

    private int Change(int bitrate, TimeSpan now)
    {
        if (bitrate == _bitrate) return 0;
        _bitrate = bitrate;
        _lastChange = now;
        return bitrate;
    }
}
