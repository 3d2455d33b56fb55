/*
 * Wraps a block of unmanaged memory, either allocated with AllocHGlobal and filled from a managed
 * array or adopted from an existing pointer, and copies it back into a new array on request. The
 * instance owns the block and releases it with FreeHGlobal once, on Dispose or otherwise from the
 * finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace Welnodor.WebPortalClient.KeyProviders;

internal sealed class NativeMemory : IDisposable
{
    private NativeMemory(IntPtr memory, int length)
    {
        Pointer = memory;
        Length = length;
    }

    ~NativeMemory()
    {
        Dispose(false);
    }

    private bool _disposed = false;

    public IntPtr Pointer { get; }
    public int Length { get; }

    /// <summary>
    /// Ownership passes to the new instance, so the pointer must be one that FreeHGlobal can
    /// release.
    /// </summary>
    public static NativeMemory FromNativeMemory(IntPtr memory, int length)
    {
        return new NativeMemory(memory, length);
    }

    public static NativeMemory FromManagedArray(byte[] bytes)
    {
        IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        return new NativeMemory(memory, bytes.Length);
    }

    public byte[] ToManagedArray()
    {
        var bytes = new byte[Length];
        Marshal.Copy(Pointer, bytes, 0, Length);
        return bytes;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Marshal.FreeHGlobal(Pointer);
    }
}
