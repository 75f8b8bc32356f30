namespace Selnebex.Assist.Capture;

/// <summary>Copie stable des informations de feedback affichées.</summary>
internal sealed record VideoFeedbackSnapshot(
    double RoundTripMs,
    int PendingFrames,
    int WindowFrames,
    int TargetBitrateBps);
