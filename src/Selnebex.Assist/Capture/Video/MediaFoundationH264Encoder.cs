/*
 * Turns 32-bit ARGB bitmaps into H.264 Annex B frames by passing each one through two Media
 * Foundation transforms in turn: a color converter that produces NV12, then the H.264 encoder. The
 * constructor starts Media Foundation, configures both transforms and caches the encoder's
 * sequence header. Encode then copies a bitmap into a sample, converts it, encodes it and reads
 * the compressed output synchronously. Keyframes that lack parameter sets get the cached header
 * put in front of them. One lock serializes SetBitrate, Encode and Dispose, since all three touch
 * the same native objects.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Selnebex.Assist.Capture.Video;

/// <summary>Encode des images en H.264 via Media Foundation.</summary>
internal sealed class MediaFoundationH264Encoder : IDisposable
{
    /// <summary>
    /// Upper bound on one encoded frame: 5 MiB minus 128, which is 5,242,752 bytes. It is also the
    /// smallest output buffer capacity that ReadOutput requests.
    /// </summary>
    private const int MaximumEncodedBytes = 5 * 1024 * 1024 - 128;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _stride;
    private readonly object _gate = new();
    private MfObject? _converter;
    private MfObject? _encoder;
    private MfObject? _codec;
    private bool _started;
    private bool _disposed;
    private byte[] _sequenceHeader = [];
    /// <summary>
    /// Counts consecutive Encode calls that produced no output, and is reset to zero whenever
    /// output arrives.
    /// </summary>
    private int _framesWithoutOutput;

    public MediaFoundationH264Encoder(int width, int height, int fps, int bitrate)
    {
        // Width and height must each be even and between 2 and 8192, with at most 16,000,000
        // pixels in total (1920×1080 = 2,073,600 passes). Every rejection is reported against
        // width.
        if (width < 2 || height < 2 || width > 8192 || height > 8192 ||
            (width & 1) != 0 || (height & 1) != 0 || (long)width * height > 16_000_000 ||
            fps is < 1 or > 30 || bitrate is < 250_000 or > 24_000_000)
            throw new ArgumentOutOfRangeException(nameof(width), "Paramètres vidéo invalides.");
        // The encoder may only be constructed on a thread in the multithreaded apartment.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA)
            throw new InvalidOperationException("L'encodeur vidéo doit être créé sur le thread de capture MTA.");
        _width = width;
        _height = height;
        _fps = fps;
        // Bytes per RGB32 row at four bytes per pixel, so a width of 1920 gives 7680.
        _stride = checked(width * 4);
        try
        {
            // _started is set only after MFStartup succeeds, so Dispose calls MFShutdown only when
            // startup actually happened.
            MfNative.Check(MfNative.MFStartup(0x20070, 0));
            _started = true;
            _encoder = MfNative.Activate(MfNative.H264EncoderId);
            // The codec-settings interface is obtained from the encoder itself and wrapped
            // separately. SetCodec uses it for every tuning value below.
            MfNative.Check(Marshal.QueryInterface(_encoder.Pointer, in MfNative.CodecApiId, out var codecPointer));
            _codec = new MfObject(codecPointer);
            SetCodec("9c27891a-ed7a-40e1-88e8-b22727a024ee", MfNative.Variant.Boolean(true));
            SetCodec("8d390aac-dc5c-4200-b57f-814d04babab2", MfNative.Variant.Number(0));
            SetCodec("1c0608e9-370c-4710-8a58-cb6181c42423", MfNative.Variant.Number(0));
            SetCodec("f7222374-2144-4815-b550-a37f8e12ee52", MfNative.Variant.Number((uint)bitrate));
            SetCodec("95f31b26-95a4-41aa-9303-246a7fc6eef1", MfNative.Variant.Number((uint)(fps * 2)));
            SetCodec("98332df8-03cd-476b-89fa-3f9e442dec9f", MfNative.Variant.Number(66));
            SetCodec("ee6cad62-d305-4248-a50e-e1b255f7caf8", MfNative.Variant.Boolean(true));
            // This value is half the processor count clamped to 1..4: 12 processors give 4, and 1
            // processor gives 0, which is raised to 1.
            SetCodec("b0c8bf60-16f7-4951-a30b-1db1609293d6",
                MfNative.Variant.Number((uint)Math.Clamp(Environment.ProcessorCount / 2, 1, 4)));
            using var outputType = MfNative.CreateType(MfNative.H264, width, height, fps);
            MfNative.Set(outputType, MfNative.Bitrate, (uint)bitrate);
            MfNative.Set(outputType, MfNative.Profile, 77);
            // The encoder gets its H.264 output type before its NV12 input type. The same NV12
            // type then becomes the converter's output, so both transforms agree on the
            // intermediate format.
            MfNative.SetType(_encoder, outputType, true);
            using var nv12Type = MfNative.CreateType(MfNative.Nv12, width, height, fps);
            MfNative.Set(nv12Type, MfNative.DefaultStride, (uint)width);
            MfNative.SetType(_encoder, nv12Type, false);
            _converter = MfNative.Activate(MfNative.ColorConverterId);
            using var rgbType = MfNative.CreateType(MfNative.Rgb32, width, height, fps);
            MfNative.Set(rgbType, MfNative.DefaultStride, (uint)_stride);
            MfNative.SetType(_converter, rgbType, false);
            MfNative.SetType(_converter, nv12Type, true);
            // Caches the sequence header once the output type is in place, before any frame is
            // encoded.
            RefreshSequenceHeader();
            MfNative.Message(_converter, 0x10000000);
            MfNative.Message(_converter, 0x10000003);
            MfNative.Message(_encoder, 0x10000000);
            MfNative.Message(_encoder, 0x10000003);
        }
        catch
        {
            // If any setup step throws, Dispose releases whatever has been created so far, and the
            // original exception is rethrown.
            Dispose();
            throw;
        }
    }

    public int Width => _width;
    public int Height => _height;

    public void SetBitrate(int bitrate)
    {
        if (bitrate is < 250_000 or > 24_000_000) throw new ArgumentOutOfRangeException(nameof(bitrate));
        lock (_gate)
        {
            // The check runs inside the lock, so a concurrent Dispose cannot release the codec
            // interface during the call.
            ObjectDisposedException.ThrowIf(_disposed, this);
            SetCodec("f7222374-2144-4815-b550-a37f8e12ee52", MfNative.Variant.Number((uint)bitrate));
        }
    }

    /// <summary>Retourne null tant que l'encodeur attend plus d'entrées.</summary>
    public H264EncodedFrame? Encode(Bitmap bitmap, long timestampUs, bool forceKeyFrame = false)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The bitmap must match the configured size, and the timestamp must lie between 0 and
            // 2^53−1.
            if (bitmap.Width != _width || bitmap.Height != _height || timestampUs is < 0 or > 9_007_199_254_740_991)
                throw new ArgumentException("Géométrie ou horodatage vidéo invalide.");
            // The source buffer holds one full RGB32 frame of stride × height bytes.
            using var source = MfNative.CreateSample(checked(_stride * _height), 15);
            using (var memory = MfNative.ContiguousBuffer(source))
            {
                MfNative.Check(memory.Method<MfNative.LockBuffer>(3).Invoke(
                    memory.Pointer, out var target, out _, out _));
                try
                {
                    var data = bitmap.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.ReadOnly,
                        PixelFormat.Format32bppArgb);
                    try
                    {
                        // Copies _stride bytes for each of _height rows. A bitmap whose own stride
                        // differs is therefore repacked into the tight layout declared on the
                        // converter's input type.
                        MfNative.Check(MfNative.MFCopyImage(target, _stride, data.Scan0, data.Stride,
                            (uint)_stride, (uint)_height));
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                }
                finally
                {
                    // The buffer is unlocked in finally, even when LockBits or the copy throws.
                    MfNative.Check(memory.Method<MfNative.NoArgs>(4).Invoke(memory.Pointer));
                }
                // Records the filled length so the whole frame counts as valid data.
                MfNative.Check(memory.Method<MfNative.SetUInt>(6)
                    .Invoke(memory.Pointer, checked((uint)(_stride * _height))));
            }
            MfNative.SetTime(source, timestampUs, _fps);
            MfNative.Input(_converter!, source);
            // The converter must return an NV12 frame for every input. Its buffer gets
            // width×height×2 bytes, which is more than the width×height×1.5 that NV12 needs.
            using var nv12 = MfNative.Output(_converter!, checked(_width * _height * 2)) ??
                throw new InvalidOperationException("La conversion vidéo n'a pas produit d'image.");
            MfNative.SetTime(nv12, timestampUs, _fps);
            // The keyframe request is applied before this frame is submitted, so it affects this
            // frame.
            if (forceKeyFrame) SetCodec("398c1b98-8353-475a-9ef2-8f265d260345", MfNative.Variant.Number(1));
            MfNative.Input(_encoder!, nv12);
            using var output = ReadOutput();
            if (output is null)
            {
                // Null is returned for up to three consecutive frames; on the fourth consecutive
                // empty read the counter reaches 4 and the call throws.
                if (++_framesWithoutOutput > 3)
                    throw new InvalidOperationException("L'encodeur vidéo ne respecte pas la latence requise.");
                return null;
            }
            _framesWithoutOutput = 0;
            // Media Foundation sample times count 100-nanosecond units, so dividing this value by
            // 10 below yields microseconds.
            MfNative.Check(output.Method<MfNative.GetLong>(35).Invoke(output.Pointer, out var pts));
            using var encoded = MfNative.ContiguousBuffer(output);
            MfNative.Check(encoded.Method<MfNative.LockBuffer>(3).Invoke(
                encoded.Pointer, out var ptr, out _, out var current));
            byte[] bytes;
            try
            {
                // An empty output or one larger than MaximumEncodedBytes is rejected before any
                // allocation. The buffer is unlocked in either case.
                if (current == 0 || current > MaximumEncodedBytes)
                    throw new InvalidOperationException("Taille vidéo invalide.");
                bytes = new byte[(int)current];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
            }
            finally
            {
                MfNative.Check(encoded.Method<MfNative.NoArgs>(4).Invoke(encoded.Pointer));
            }
            try
            {
                // In H.264, NAL type 5 is an IDR slice, while types 7 and 8 are SPS and PPS.
                var key = H264AnnexB.ContainsNal(bytes, 5);
                // An IDR frame missing either parameter set is rebuilt as the freshly read header
                // followed by the frame. The old array is zeroed after the copy.
                if (key && (!H264AnnexB.ContainsNal(bytes, 7) || !H264AnnexB.ContainsNal(bytes, 8)))
                {
                    RefreshSequenceHeader();
                    var keyFrame = new byte[checked(_sequenceHeader.Length + bytes.Length)];
                    _sequenceHeader.CopyTo(keyFrame, 0);
                    bytes.CopyTo(keyFrame, _sequenceHeader.Length);
                    CryptographicOperations.ZeroMemory(bytes);
                    bytes = keyFrame;
                }
                // Profile fields are read from the frame on keyframes and from the cached header
                // otherwise. The size is checked again because the prepended header can push it
                // over the limit, and a keyframe must now carry a PPS.
                if (!H264AnnexB.TryGetProfile(key ? bytes : _sequenceHeader, out var profile,
                        out var constraints, out var level) ||
                    bytes.Length > MaximumEncodedBytes ||
                    key && !H264AnnexB.ContainsNal(bytes, 8))
                    throw new InvalidOperationException("Configuration H.264 absente ou invalide.");
                return new H264EncodedFrame(bytes, key, pts / 10, profile, constraints, level);
            }
            catch
            {
                // On any failure the frame bytes are zeroed before the exception leaves.
                CryptographicOperations.ZeroMemory(bytes);
                throw;
            }
        }
    }

    private MfObject? ReadOutput()
    {
        // Capacity is the larger of the frame limit and width×height×2. At 1920×1080 that is
        // max(5,242,752, 4,147,200) = 5,242,752.
        var capacity = Math.Max(MaximumEncodedBytes, checked(_width * _height * 2));
        try
        {
            return MfNative.Output(_encoder!, capacity);
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0xC00D6D61))
        {
            // On a stream change the new output type is set and the header re-read, then output is
            // requested once more; a second failure propagates.
            MfNative.ResetOutputType(_encoder!);
            RefreshSequenceHeader();
            return MfNative.Output(_encoder!, capacity);
        }
    }

    /// <summary>
    /// Reads the sequence header blob from the encoder's current output type. If the read reports
    /// failure, the previous header is kept. A blob of 1 to 65536 bytes replaces the cache after
    /// the old bytes are zeroed, and the native blob is freed in every case.
    /// </summary>
    private void RefreshSequenceHeader()
    {
        MfNative.Check(_encoder!.Method<MfNative.GetMediaType>(18)
            .Invoke(_encoder.Pointer, 0, out var pointer));
        using var type = new MfObject(pointer);
        if (type.Method<MfNative.GetBlob>(16)
                .Invoke(type.Pointer, MfNative.SequenceHeader, out var blob, out var length) < 0) return;
        try
        {
            if (length is 0 or > 65536) throw new InvalidOperationException("En-tête H.264 invalide.");
            var header = new byte[(int)length];
            Marshal.Copy(blob, header, 0, header.Length);
            CryptographicOperations.ZeroMemory(_sequenceHeader);
            _sequenceHeader = header;
        }
        finally
        {
            if (blob != 0) Marshal.FreeCoTaskMem(blob);
        }
    }

    /// <summary>
    /// Parses the identifier string into a Guid on each call and applies the value through the
    /// codec interface. A failing result throws.
    /// </summary>
    private void SetCodec(string id, MfNative.Variant value)
    {
        MfNative.Check(_codec!.Method<MfNative.SetCodecValue>(9)
            .Invoke(_codec.Pointer, new Guid(id), in value));
    }

    /// <summary>
    /// Runs under the lock and does nothing on a second call. The converter and then the encoder
    /// each receive two messages, and any COMException from them is ignored so teardown continues.
    /// The codec interface is released before the encoder it came from, the header is zeroed, and
    /// Media Foundation is shut down only if it was started.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var transform in new[] { _converter, _encoder })
            {
                if (transform is null) continue;
                try
                {
                    MfNative.Message(transform, 0);
                    MfNative.Message(transform, 0x10000001);
                }
                catch (COMException)
                {
                }
            }
            _codec?.Dispose();
            _encoder?.Dispose();
            _converter?.Dispose();
            _converter = _encoder = _codec = null;
            CryptographicOperations.ZeroMemory(_sequenceHeader);
            _sequenceHeader = [];
            if (_started)
            {
                MfNative.MFShutdown();
                _started = false;
            }
        }
    }
}
