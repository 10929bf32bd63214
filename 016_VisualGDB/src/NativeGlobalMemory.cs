/*
 * Declares kernel32's GlobalLock, GlobalUnlock and GlobalSize, which NativeMemory uses to lock
 * HGLOBAL blocks while it copies or reads them.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// kernel32 functions for HGLOBAL blocks.
/// </summary>
internal static class NativeGlobalMemory
{
	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern IntPtr GlobalLock(IntPtr hMem);

	/// <summary>
	/// The EntryPoint binds this differently cased name to kernel32's GlobalUnlock.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GlobalUnlock", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	internal static extern bool GlobalUnLock(IntPtr hMem);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern UIntPtr GlobalSize(IntPtr hMem);
}
