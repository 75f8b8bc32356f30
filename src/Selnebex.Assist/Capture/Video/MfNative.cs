using System.Runtime.InteropServices;

namespace Selnebex.Assist.Capture.Video;

/// <summary>
/// Media Foundation imports, ids and calls for the H.264 encoder. Vtable slots follow the
/// declaration order in mfobjects.h, mftransform.h and strmif.h, IUnknown's three methods first.
/// </summary>
internal static class MfNative
{
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);

    /// <summary>CLSID_CMSH264EncoderMFT, Microsoft's H.264 video encoder.</summary>
    public static readonly Guid H264EncoderId = new("6ca50344-051a-4ded-9779-a43305165e35");
    /// <summary>CLSID_CColorConvertDMO, the colour converter DSP.</summary>
    public static readonly Guid ColorConverterId = new("98230571-0087-4204-b020-3282538e57d3");
    /// <summary>IID_ICodecAPI.</summary>
    public static readonly Guid CodecApiId = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    /// <summary>MF_MT_AVG_BITRATE.</summary>
    public static readonly Guid Bitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    /// <summary>MF_MT_MPEG2_PROFILE.</summary>
    public static readonly Guid Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    /// <summary>MF_MT_DEFAULT_STRIDE.</summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    /// <summary>MF_MT_MPEG_SEQUENCE_HEADER.</summary>
    public static readonly Guid SequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    private static readonly Guid TransformId = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");

    /// <summary>IMFMediaBuffer::Lock (slot 3).</summary>
    public delegate int LockBuffer(nint self, out nint buffer, out uint maxLength, out uint currentLength);
    /// <summary>IMFMediaBuffer::Unlock (slot 4).</summary>
    public delegate int NoArgs(nint self);
    /// <summary>IMFMediaBuffer::SetCurrentLength (slot 6).</summary>
    public delegate int SetUInt(nint self, uint value);
    /// <summary>IMFSample::GetSampleTime (slot 35).</summary>
    public delegate int GetLong(nint self, out long value);
    /// <summary>IMFTransform::GetOutputCurrentType (slot 18).</summary>
    public delegate int GetMediaType(nint self, uint stream, out nint type);
    /// <summary>IMFAttributes::GetAllocatedBlob (slot 16); the blob is freed with CoTaskMemFree.</summary>
    public delegate int GetBlob(nint self, in Guid key, out nint blob, out uint length);
    /// <summary>ICodecAPI::SetValue (slot 9).</summary>
    public delegate int SetCodecValue(nint self, in Guid api, in Variant value);
    private delegate int SetUInt32(nint self, in Guid key, uint value);
    private delegate int SetUInt64(nint self, in Guid key, ulong value);
    private delegate int SetGuid(nint self, in Guid key, in Guid value);
    private delegate int StreamCall(nint self, uint stream, nint item, uint flags);
    private delegate int ProcessMessage(nint self, int message, nuint parameter);
    private delegate int ProcessOutput(nint self, uint flags, uint count, ref OutputDataBuffer buffer, out uint status);
    private delegate int SetLong(nint self, long value);
    private delegate int GetPointer(nint self, out nint value);
    private delegate int SetPointer(nint self, nint value);
    /// <summary>IMFTransform::GetOutputAvailableType (slot 14).</summary>
    private delegate int GetAvailableType(nint self, uint stream, uint index, out nint type);

    [DllImport("mfplat.dll")]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    public static extern int MFCopyImage(nint destination, int destinationStride, nint source, int sourceStride,
        uint widthInBytes, uint lines);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out nint type);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out nint sample);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateAlignedMemoryBuffer(uint maxLength, uint alignment, out nint buffer);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid classId, nint outer, uint context, in Guid interfaceId,
        out nint instance);

    /// <summary>A failing HRESULT throws a COMException whose HResult is that value.</summary>
    public static void Check(int result)
    {
        if (result < 0) throw new COMException("Erreur Media Foundation.", result);
    }

    /// <summary>Creates the transform in process and returns its IMFTransform.</summary>
    public static MfObject Activate(Guid classId)
    {
        // CLSCTX_INPROC_SERVER is 1.
        Check(CoCreateInstance(in classId, 0, 1, in TransformId, out var transform));
        return new MfObject(transform);
    }

    /// <summary>A progressive video type of that subtype, frame size and frame rate.</summary>
    public static MfObject CreateType(Guid subtype, int width, int height, int fps)
    {
        Check(MFCreateMediaType(out var pointer));
        var type = new MfObject(pointer);
        try
        {
            Check(type.Method<SetGuid>(24).Invoke(type.Pointer, in MajorType, in Video));
            Check(type.Method<SetGuid>(24).Invoke(type.Pointer, in Subtype, in subtype));
            // Both pairs pack the first value in the high 32 bits: width over height, frames over
            // one second.
            Check(type.Method<SetUInt64>(22).Invoke(type.Pointer, in FrameSize, (ulong)width << 32 | (uint)height));
            Check(type.Method<SetUInt64>(22).Invoke(type.Pointer, in FrameRate, (ulong)fps << 32 | 1));
            // MFVideoInterlace_Progressive is 2.
            Set(type, InterlaceMode, 2);
            return type;
        }
        catch
        {
            type.Dispose();
            throw;
        }
    }

    /// <summary>IMFAttributes::SetUINT32 (slot 21).</summary>
    public static void Set(MfObject attributes, Guid key, uint value) =>
        Check(attributes.Method<SetUInt32>(21).Invoke(attributes.Pointer, in key, value));

    /// <summary>IMFTransform::SetOutputType (slot 16) or SetInputType (slot 15) of stream 0.</summary>
    public static void SetType(MfObject transform, MfObject type, bool output) =>
        Check(transform.Method<StreamCall>(output ? 16 : 15).Invoke(transform.Pointer, 0, type.Pointer, 0));

    /// <summary>Sets the first available output type (slot 14) of stream 0 as its output type.</summary>
    public static void ResetOutputType(MfObject transform)
    {
        Check(transform.Method<GetAvailableType>(14).Invoke(transform.Pointer, 0, 0, out var pointer));
        using var type = new MfObject(pointer);
        SetType(transform, type, true);
    }

    /// <summary>IMFTransform::ProcessMessage (slot 23) with no parameter.</summary>
    public static void Message(MfObject transform, int message) =>
        Check(transform.Method<ProcessMessage>(23).Invoke(transform.Pointer, message, 0));

    /// <summary>A sample holding one memory buffer of that size and alignment (15 aligns on 16 bytes).</summary>
    public static MfObject CreateSample(int size, int alignment)
    {
        Check(MFCreateSample(out var pointer));
        var sample = new MfObject(pointer);
        try
        {
            Check(MFCreateAlignedMemoryBuffer((uint)size, (uint)alignment, out var bufferPointer));
            // AddBuffer (slot 42) takes its own reference, so this one is released here.
            using var buffer = new MfObject(bufferPointer);
            Check(sample.Method<SetPointer>(42).Invoke(sample.Pointer, buffer.Pointer));
            return sample;
        }
        catch
        {
            sample.Dispose();
            throw;
        }
    }

    /// <summary>IMFSample::ConvertToContiguousBuffer (slot 41).</summary>
    public static MfObject ContiguousBuffer(MfObject sample)
    {
        Check(sample.Method<GetPointer>(41).Invoke(sample.Pointer, out var buffer));
        return new MfObject(buffer);
    }

    /// <summary>Sets the sample time (slot 36) and duration (slot 38) in 100 ns units.</summary>
    public static void SetTime(MfObject sample, long timestampUs, int fps)
    {
        Check(sample.Method<SetLong>(36).Invoke(sample.Pointer, timestampUs * 10));
        Check(sample.Method<SetLong>(38).Invoke(sample.Pointer, 10_000_000L / fps));
    }

    /// <summary>IMFTransform::ProcessInput (slot 24) on stream 0.</summary>
    public static void Input(MfObject transform, MfObject sample) =>
        Check(transform.Method<StreamCall>(24).Invoke(transform.Pointer, 0, sample.Pointer, 0));

    /// <summary>
    /// IMFTransform::ProcessOutput (slot 25) into a sample of that capacity provided here; null
    /// while the transform needs more input (MF_E_TRANSFORM_NEED_MORE_INPUT).
    /// </summary>
    public static MfObject? Output(MfObject transform, int capacity)
    {
        var sample = CreateSample(capacity, 15);
        try
        {
            var buffer = new OutputDataBuffer { Sample = sample.Pointer };
            var result = transform.Method<ProcessOutput>(25).Invoke(transform.Pointer, 0, 1, ref buffer, out _);
            if (buffer.Events != 0) Marshal.Release(buffer.Events);
            if (result != NeedMoreInput)
            {
                Check(result);
                return sample;
            }
        }
        catch
        {
            sample.Dispose();
            throw;
        }
        sample.Dispose();
        return null;
    }

    /// <summary>MFT_OUTPUT_DATA_BUFFER for stream 0.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OutputDataBuffer
    {
        public uint StreamId;
        public nint Sample;
        public uint Status;
        public nint Events;
    }

    /// <summary>
    /// A VARIANT: the type in its first 16 bits, three reserved words, then a union two pointers
    /// wide, of which only the first bytes are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct Variant
    {
        private readonly long _type;
        private readonly nint _value;
        private readonly nint _unused;

        private Variant(ushort type, nint value) => (_type, _value, _unused) = (type, value, 0);

        /// <summary>VT_BOOL, where true is VARIANT_TRUE (-1 in 16 bits).</summary>
        public static Variant Boolean(bool value) => new(11, value ? 0xFFFF : 0);

        /// <summary>VT_UI4.</summary>
        public static Variant Number(uint value) => new(19, (nint)value);
    }
}
