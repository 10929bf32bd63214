using System;
using System.Runtime.InteropServices;

/// <summary>
/// A native VARIANT for passing a value to a command target (the TYPECHAR argument): the memory
/// is zeroed (VT_EMPTY) when made, and on Dispose the variant is cleared and the memory freed.
/// </summary>
sealed class VariantHolder : IDisposable
{
    /// <summary>
    /// The size of a VARIANT: 16 bytes in a 32-bit process, 24 in a 64-bit one.
    /// </summary>
    static readonly int VariantSize = IntPtr.Size == 8 ? 24 : 16;

    public IntPtr Pointer { get; private set; }

    public VariantHolder()
    {
        Pointer = Marshal.AllocCoTaskMem(VariantSize);
        for (int i = 0; i < VariantSize; i++)
            Marshal.WriteByte(Pointer, i, 0);
    }

    [DllImport("oleaut32.dll")]
    static extern int VariantClear(IntPtr pvarg);

    public void Dispose()
    {
        if (Pointer == IntPtr.Zero)
            return;
        VariantClear(Pointer);
        Marshal.FreeCoTaskMem(Pointer);
        Pointer = IntPtr.Zero;
    }
}
