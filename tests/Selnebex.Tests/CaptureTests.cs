/*
 * Unit tests for the capture side of a video stream. They cover which display gets captured, the
 * frame window that feedback acknowledgements open and close, and the bitrate that congestion
 * pushes down and calm raises back. They also cover the per-window performance averages and the
 * flags that decide whether video is offered at all. Every timing test passes explicit timestamps
 * built from Start and Ms, so each result depends only on the numbers written in the test.
 */
using System.Drawing;
using Selnebex.Assist.Capture;

namespace Selnebex.Tests;

public sealed class CaptureTests
{
    /// <summary>
    /// Every timestamp is an offset from this fixed base, so no test reads a real clock.
    /// </summary>
    private static readonly TimeSpan Start = TimeSpan.FromSeconds(10);

    [Fact]
    public void ScreenChoiceKeepsTheChosenDisplayElseThePrimaryElseTheFirst()
    {
        var left = new CaptureDisplay("L", "Gauche", new Rectangle(-1920, 0, 1920, 1080), false);
        var main = new CaptureDisplay("M", "Principal", new Rectangle(0, 0, 2560, 1440), true);
        Assert.Same(left, ScreenSelectionPolicy.Resolve([left, main], "L"));
        // Ids match case-sensitively, so "l" finds nothing and the primary display is used
        // instead.
        Assert.Same(main, ScreenSelectionPolicy.Resolve([left, main], "l"));
        Assert.Same(main, ScreenSelectionPolicy.Resolve([left, main], null));
        // With no primary display and an unknown id, the first display in the list wins, here
        // left.
        Assert.Same(left, ScreenSelectionPolicy.Resolve([left, left with { Id = "R" }], "gone"));
        Assert.True(ScreenSelectionPolicy.Contains([left, main], "M"));
        // An empty display list has nothing to fall back to and throws.
        Assert.Throws<InvalidOperationException>(() => ScreenSelectionPolicy.Resolve([], "L"));
    }

    [Fact]
    public void FeedbackWindowReservesAndAcknowledgesWithinItsWindow()
    {
        var window = new VideoFeedbackWindow(30);
        // Configure returns whether feedback is enabled. Until BeginGeneration no frame can be
        // reserved, and id 2 is refused before id 1.
        Assert.True(window.Configure(true));
        Assert.False(window.Reserve(1, 1, Start));
        window.BeginGeneration(1);
        Assert.False(window.Reserve(1, 2, Start));
        Reserve(window, 1, 3);
        // Before any round trip the window is 3 frames.
        Assert.False(window.Reserve(1, 4, Start));
        Assert.False(window.Sample(Start).MayCapture);
        // The acknowledgement of frame 2 confirms frame 1 too; 100 ms at 30 fps gives 3 + 2 frames.
        Assert.True(window.Acknowledge(1, 2, Start + Ms(100)));
        Assert.False(window.Acknowledge(1, 1, Start + Ms(100)));
        var state = window.Sample(Start + Ms(100));
        // RoundTripMs is 100 because every frame was reserved at Start. One frame is pending
        // because only frame 3 is still unacknowledged.
        Assert.Equal((true, 1, 5, 100d, false), (state.MayCapture, state.PendingFrames, state.WindowFrames, state.RoundTripMs, state.Congested));
        // A new generation drops what the previous one left pending.
        window.BeginGeneration(2);
        // After the switch, acknowledgements tagged with generation 1 are ignored.
        Assert.False(window.Acknowledge(1, 3, Start + Ms(120)));
        Assert.Equal(0, window.Sample(Start).PendingFrames);
    }

    [Fact]
    public void FeedbackWindowIsCongestedPastTheLowestRoundTripPlus150Ms()
    {
        var window = new VideoFeedbackWindow(30);
        window.Configure(true);
        window.BeginGeneration(1);
        Reserve(window, 1, 2);
        // This 50 ms round trip becomes the lowest, so the limit is 50 + 150 = 200 ms. Frame 2,
        // reserved at Start, is still pending and crosses that limit at 201 ms.
        Assert.True(window.Acknowledge(1, 1, Start + Ms(50)));
        Assert.False(window.Sample(Start + Ms(200)).Congested);
        Assert.True(window.Sample(Start + Ms(201)).Congested);
        // A late acknowledgement keeps congestion through its own round trip.
        Assert.True(window.Acknowledge(1, 2, Start + Ms(300)));
        Assert.True(window.Sample(Start + Ms(300)).Congested);
    }

    [Fact]
    public void FeedbackWindowRecoversForAKeyFrameOnlyWhenFullAndOncePerSecond()
    {
        var window = new VideoFeedbackWindow(30);
        window.Configure(true);
        window.BeginGeneration(1);
        Reserve(window, 1, 2);
        // Two of three slots pending is not full, so no recovery happens.
        Assert.False(window.RecoverForKeyframe(Start));
        Reserve(window, 1, 1, 3);
        // Reserving id 3 fills the window, so recovery succeeds. Reserving id 1 again is still
        // refused afterwards.
        Assert.True(window.RecoverForKeyframe(Start));
        Assert.False(window.Reserve(1, 1, Start));
        window.BeginGeneration(2);
        Reserve(window, 2, 3);
        // The previous recovery was at Start, so even in a new generation a second recovery waits
        // a full 1000 ms.
        Assert.False(window.RecoverForKeyframe(Start + Ms(999)));
        Assert.True(window.RecoverForKeyframe(Start + Ms(1000)));
    }

    [Fact]
    public void FeedbackWindowDisabledLetsEveryFrameThrough()
    {
        var window = new VideoFeedbackWindow(30);
        Assert.False(window.Configure(false));
        // With feedback disabled, generation 0 and id 0 pass even though BeginGeneration was never
        // called.
        Assert.True(window.Reserve(0, 0, Start));
        Assert.Equal((true, false), (window.Sample(Start).MayCapture, window.Sample(Start).Congested));
        Assert.False(window.RecoverForKeyframe(Start));
    }

    [Fact]
    public void BitrateFollowsTheFrameSizeCeilingAndCongestion()
    {
        // A 2560x1440 frame gets a 12 Mbps ceiling and a 1920x1080 frame gets 6 Mbps.
        Assert.Equal(12_000_000, new VideoRateControl().Configure(2560, 1440, Start));
        var rate = new VideoRateControl();
        // Sample returns 0 when it leaves the rate unchanged. Before Configure there is no rate to
        // cut.
        Assert.Equal(0, rate.Sample(Start, Congested));
        Assert.Equal(6_000_000, rate.Configure(1920, 1080, Start));
        Assert.Equal(0, rate.Sample(Start, Congested with { Enabled = false }));
        Assert.Equal(0, rate.Sample(Start + Ms(999), Congested));
        // A cut keeps 75%, and only once 1000 ms have passed since the last change: 6,000,000 ×
        // 0.75 = 4,500,000 at 1000 ms, nothing at 999 ms.
        Assert.Equal(4_500_000, rate.Sample(Start + Ms(1000), Congested));
        // The same ceiling keeps the current rate.
        Assert.Equal(4_500_000, rate.Configure(1280, 720, Start));
        // A raise needs 8 s without congestion and 4 s without change, then adds 10% up to the ceiling.
        Assert.Equal(0, rate.Sample(Start + Ms(8999), Calm));
        // 9000 ms is 8 s after the congested sample at 1000 ms, and 4,500,000 + 10% = 4,950,000.
        Assert.Equal(4_950_000, rate.Sample(Start + Ms(9000), Calm));
        Assert.Equal(0, rate.Sample(Start + Ms(12999), Calm));
        Assert.Equal(5_445_000, rate.Sample(Start + Ms(13000), Calm));
        Assert.Equal(5_989_500, rate.Sample(Start + Ms(17000), Calm));
        // 5,989,500 + 10% would be 6,588,450, so the rate is capped at the 6,000,000 ceiling. At
        // 25000 ms it is already there and 0 follows.
        Assert.Equal(6_000_000, rate.Sample(Start + Ms(21000), Calm));
        Assert.Equal(0, rate.Sample(Start + Ms(25000), Calm));
        Assert.Equal(0, rate.Sample(Start + Ms(30000), Calm with { RoundTripMs = 0 }));
    }

    [Fact]
    public void BitrateCutsStopAt1_5MbpsAndRaisesAddAtLeast250Kbps()
    {
        var rate = new VideoRateControl();
        rate.Configure(1920, 1080, Start);
        var cuts = Enumerable.Range(1, 6).Select(second => rate.Sample(Start + TimeSpan.FromSeconds(second), Congested)).ToArray();
        // Each cut keeps 75% and truncates: 2,531,250 × 0.75 = 1,898,437.5 becomes 1,898,437. The
        // next cut would give 1,423,828, so the rate stops at the 1,500,000 floor, and the sixth
        // sample has nothing left to cut.
        Assert.Equal([4_500_000, 3_375_000, 2_531_250, 1_898_437, 1_500_000, 0], cuts);
        // At 14 s, eight seconds after the last congested sample at 6 s, 10% of 1,500,000 is only
        // 150,000, so the minimum raise of 250,000 applies.
        Assert.Equal(1_750_000, rate.Sample(Start + TimeSpan.FromSeconds(14), Calm));
    }

    [Fact]
    public void PerformanceSnapshotAveragesTheWindowOnceTwoSecondsHavePassed()
    {
        var window = new VideoPerformanceWindow();
        VideoPerformanceSnapshot? snapshot = null;
        for (var frame = 1; frame <= 60; frame++)
        {
            Assert.Null(snapshot);
            var finished = frame == 60 ? TimeSpan.FromSeconds(2.5) : Ms(frame * 10);
            snapshot = window.Observe(TimeSpan.Zero, finished, 12_500, Ms(2), Ms(4), Ms(1));
        }
        // Frames 1 to 59 end by 590 ms, so none of them closes the window. Frame 60 ends at 2.5 s,
        // giving 60 / 2.5 = 24 fps and 60 × 12,500 bytes × 8 / 2.5 s = 2,400,000 bits per second,
        // alongside the averaged 2, 4 and 1 ms durations.
        Assert.Equal(new VideoPerformanceSnapshot(2, 4, 1, 24, 2_400_000), snapshot);
        // The next window starts where the last frame ended.
        Assert.Null(window.Observe(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4.49), 1, Ms(1), Ms(1), Ms(1)));
        // 4.49 s is only 1.99 s past 2.5 s, so that frame produced nothing. This frame reaches
        // exactly two seconds with two frames in the window, hence 1 fps.
        Assert.Equal(1, window.Observe(TimeSpan.FromSeconds(4.49), TimeSpan.FromSeconds(4.5), 1, Ms(1), Ms(1), Ms(1))!.Fps);
    }

    [Fact]
    public void PerformanceRefusesInvalidFigures()
    {
        var window = new VideoPerformanceWindow();
        // Three inputs are refused here: a frame ending before it starts, a negative byte count,
        // and a negative duration in the next lines.
        Assert.Throws<ArgumentOutOfRangeException>(() => window.Observe(Ms(2), Ms(1), 1, Ms(1), Ms(1), Ms(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => window.Observe(Ms(1), Ms(2), -1, Ms(1), Ms(1), Ms(1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => window.Observe(Ms(1), Ms(2), 1, Ms(1), Ms(-1), Ms(1)));
    }

    [Fact]
    public void VideoIsUsedOnlyWhileTheServerSupportsItAndNothingFailed()
    {
        var selection = new VideoStreamSelection();
        // Video cannot be selected before the server reports support for it.
        Assert.False(selection.SelectVideo());
        selection.SetServerSupport(true);
        selection.SetServerSupport(true);
        // Repeating the same support value leaves Revision at 1, because only changes count.
        Assert.Equal(1, selection.Revision);
        Assert.True(selection.SelectVideo());
        // Selecting again while video is already selected keeps Revision at 2.
        Assert.True(selection.SelectVideo());
        Assert.Equal((true, 2L), (selection.UseVideo, selection.Revision));
        selection.SetServerSupport(false);
        // Losing server support drops both the request and the active video.
        Assert.Equal((false, false, 3L), (selection.Requested, selection.UseVideo, selection.Revision));
        selection.SetServerSupport(true);
        selection.SelectVideo();
        selection.Fail();
        // After Fail, video is neither advertised nor selectable, even with server support.
        Assert.Equal((false, false), (selection.AdvertiseVideo, selection.SelectVideo()));
        selection.InvalidateCapture();
        selection.Reset();
        // Reset clears the failure and the server support, while Revision keeps growing instead of
        // restarting from zero.
        Assert.Equal((false, false, 8L), (selection.Failed, selection.ServerSupportsVideo, selection.Revision));
    }

    /// <summary>
    /// Fixed feedback samples for VideoRateControl.Sample: Congested reports congestion with a 300
    /// ms round trip, and Calm reports none with 40 ms.
    /// </summary>
    private static readonly VideoFeedbackState Congested = new(true, true, true, 300, 2, 3);
    private static readonly VideoFeedbackState Calm = new(true, true, false, 40, 0, 3);

    private static TimeSpan Ms(double milliseconds) => TimeSpan.FromMilliseconds(milliseconds);

    /// <summary>
    /// Reserves count consecutive ids starting at first, all at Start, and asserts that each one is
    /// accepted.
    /// </summary>
    private static void Reserve(VideoFeedbackWindow window, uint generation, uint count, uint first = 1)
    {
        for (var id = first; id < first + count; id++) Assert.True(window.Reserve(generation, id, Start));
    }
}
