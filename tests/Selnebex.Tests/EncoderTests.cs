using Selnebex.Assist.Capture.Video;

namespace Selnebex.Tests;

public sealed class EncoderTests
{
    // SPS (Main profile, constraint flags 0x40, level 3.1) after a 4-byte start code, PPS after a
    // 3-byte one, then an IDR slice.
    private static readonly byte[] KeyFrame =
        [0, 0, 0, 1, 0x67, 77, 0x40, 31, 0xAC, 0, 0, 1, 0x68, 0xEE, 0x3C, 0, 0, 0, 1, 0x65, 0x88, 0x84];

    [Fact]
    public void AnnexBFindsNalTypesAfterThreeAndFourByteStartCodes()
    {
        Assert.True(H264AnnexB.ContainsNal(KeyFrame, 7));
        Assert.True(H264AnnexB.ContainsNal(KeyFrame, 8));
        Assert.True(H264AnnexB.ContainsNal(KeyFrame, 5));
        Assert.False(H264AnnexB.ContainsNal(KeyFrame, 1));
        // A type byte with its upper bits set still reads as its low five bits.
        Assert.True(H264AnnexB.ContainsNal([0, 0, 1, 0x41], 1));
        Assert.False(H264AnnexB.ContainsNal([0, 0, 1], 0));
    }

    [Fact]
    public void AnnexBReadsProfileConstraintsAndLevelFromTheFirstSps()
    {
        Assert.True(H264AnnexB.TryGetProfile([.. KeyFrame, 0, 0, 1, 0x67, 100, 0, 40], out var profile, out var constraints, out var level));
        Assert.Equal((77, 0x40, 31), (profile, constraints, level));
        Assert.False(H264AnnexB.TryGetProfile([0, 0, 1, 0x65, 77, 0x40, 31], out _, out _, out _));
        Assert.False(H264AnnexB.TryGetProfile([0, 0, 1, 0x67, 77, 0x40], out _, out _, out _));
    }

    [Theory]
    [InlineData(1281, 720, 30, 2_000_000)]
    [InlineData(8192, 2048, 30, 2_000_000)]
    [InlineData(1280, 720, 31, 2_000_000)]
    [InlineData(1280, 720, 30, 24_000_001)]
    public void EncoderRefusesOddOrOversizedGeometryAndOutOfRangeRates(int width, int height, int fps, int bitrate) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new MediaFoundationH264Encoder(width, height, fps, bitrate));
}
