/*
 * Loads a native DLL by path through kernel32 LoadLibrary, returns typed delegates for its exports
 * via GetProcAddress, and releases the module with FreeLibrary on Dispose. Dispose zeroes the
 * handle, so a second call does nothing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

internal class NativeLibrary : IDisposable
{
    private IntPtr _Handle;

    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    private static extern void FreeLibrary(IntPtr module);

    [DllImport("kernel32", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);

    public void Dispose()
    {
        if (_Handle != IntPtr.Zero)
            FreeLibrary(_Handle);
        _Handle = IntPtr.Zero;
    }

    public NativeLibrary(string path)
    {
        // Checked first so that a missing file raises a readable IOException instead of a bare
        // Win32 error code.
        if (!File.Exists(path))
            throw new IOException(path + " does not exist");

        _Handle = LoadLibrary(path);
        // The parameterless Win32Exception reads the last Win32 error, which SetLastError = true
        // keeps for this call.
        if (_Handle == IntPtr.Zero)
            throw new Win32Exception();
    }

    public T GetDelegate<T>(string name)
    {
        IntPtr address = GetProcAddress(_Handle, name);
        if (address == IntPtr.Zero)
            throw new Exception("Missing entry: " + name);
        // The cast goes through object because C# cannot cast a Delegate straight to an
        // unconstrained generic T.
        return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }
}
