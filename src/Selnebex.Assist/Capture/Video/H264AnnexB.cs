namespace Selnebex.Assist.Capture.Video;

/// <summary>Lit les unités NAL d'un flux H.264 au format Annex B.</summary>
internal static class H264AnnexB
{
    public static bool ContainsNal(ReadOnlySpan<byte> bytes, int nalType) => FindNal(bytes, nalType) >= 0;

    /// <summary>
    /// Reads profile_idc, the constraint flags byte and level_idc, the three bytes after the first
    /// SPS header; false when there is no SPS or it stops before them.
    /// </summary>
    public static bool TryGetProfile(ReadOnlySpan<byte> bytes, out byte profile, out byte constraints, out byte level)
    {
        profile = constraints = level = 0;
        var header = FindNal(bytes, 7);
        if (header < 0 || header + 3 >= bytes.Length) return false;
        profile = bytes[header + 1];
        constraints = bytes[header + 2];
        level = bytes[header + 3];
        return true;
    }

    /// <summary>
    /// Index of the header byte of the first NAL unit of that type, or -1. A four-byte start code
    /// ends with the three-byte one, so finding 00 00 01 covers both.
    /// </summary>
    private static int FindNal(ReadOnlySpan<byte> bytes, int nalType)
    {
        for (var i = 0; i + 3 < bytes.Length; i++)
        {
            // The type is the low five bits of the NAL header.
            if (bytes[i] == 0 && bytes[i + 1] == 0 && bytes[i + 2] == 1 && (bytes[i + 3] & 0x1F) == nalType)
                return i + 3;
        }
        return -1;
    }
}
