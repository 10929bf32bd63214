/*
 * Mapping calls go in order: CreateFileMapping creates or opens a named mapping, MapViewOfFile
 * returns the view's base address, and UnmapViewOfFile releases that address. The mapping handle
 * lives in a SafeFileHandle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// kernel32 functions for named shared memory (file mappings backed by the page file).
/// </summary>
static class NativeFileMapping
{
    /// <summary>
    /// CharSet.Unicode passes lpName as UTF-16. SetLastError keeps the Win32 error for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

    /// <summary>
    /// The 64-bit offset is split into high and low 32-bit halves; IntPtr.Zero means failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr MapViewOfFile(SafeFileHandle hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

    /// <summary>
    /// Win32 BOOL is four bytes, so MarshalAs converts it to bool.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
}
