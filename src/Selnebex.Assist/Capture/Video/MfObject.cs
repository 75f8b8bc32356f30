using System.Runtime.InteropServices;

namespace Selnebex.Assist.Capture.Video;

/// <summary>
/// Owns one reference to a COM interface and calls its methods by vtable slot.
/// </summary>
internal sealed class MfObject(nint pointer) : IDisposable
{
    private nint _pointer = pointer;

    public nint Pointer => _pointer;

    /// <summary>
    /// Slots count from the start of the vtable: IUnknown's three methods take slots 0 to 2.
    /// </summary>
    public TDelegate Method<TDelegate>(int slot) where TDelegate : Delegate =>
        Marshal.GetDelegateForFunctionPointer<TDelegate>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(_pointer), slot * IntPtr.Size));

    public void Dispose()
    {
        // The reference is released once, however often Dispose is called.
        var pointer = Interlocked.Exchange(ref _pointer, 0);
        if (pointer != 0) Marshal.Release(pointer);
    }
}
