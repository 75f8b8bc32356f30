namespace Selnebex.Assist.Capture.Video;

/// <summary>
/// One encoded access unit in Annex B form; a key frame carries its own SPS and PPS. Profile,
/// constraint flags and level are read from the SPS.
/// </summary>
internal sealed record H264EncodedFrame(
    byte[] Data,
    bool KeyFrame,
    long TimestampUs,
    byte Profile,
    byte Constraints,
    byte Level);
