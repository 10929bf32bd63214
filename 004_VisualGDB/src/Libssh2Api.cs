using System;
using System.Runtime.InteropServices;

/// <summary>
/// The channel requests of the native libssh2 library that the shell channels make, under the names
/// their callers use.
/// </summary>
public static class Libssh2Api
{
	public static class Bindings
	{
		/// <summary>libssh2_channel_x11_req_ex: asks the server to forward X11 connections to this channel.</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_x11_req_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int o(IntPtr channel, int singleConnection, [MarshalAs(UnmanagedType.LPStr)] string authProtocol, [MarshalAs(UnmanagedType.LPStr)] string authCookie, int screenNumber);

		/// <summary>libssh2_channel_request_pty_ex: requests a terminal of the given type, modes and size.</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_request_pty_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int s1(IntPtr channel, [MarshalAs(UnmanagedType.LPStr)] string term, int termLength, [MarshalAs(UnmanagedType.LPStr)] string modes, int modesLength, int width, int height, int widthPixels, int heightPixels);

		/// <summary>libssh2_channel_request_pty_size_ex: resizes the terminal of the channel.</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_request_pty_size_ex", CallingConvention = CallingConvention.Cdecl)]
		public static extern int j1(IntPtr channel, int width, int height, int widthPixels, int heightPixels);

		/// <summary>libssh2_channel_eof: 1 once the server has sent EOF on the channel.</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_eof", CallingConvention = CallingConvention.Cdecl)]
		public static extern int k1(IntPtr channel);

		/// <summary>libssh2_channel_wait_closed: in non-blocking mode 0 once the server has closed the
		/// channel, LIBSSH2_ERROR_EAGAIN before that.</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_wait_closed", CallingConvention = CallingConvention.Cdecl)]
		public static extern int v1(IntPtr channel);

		/// <summary>libssh2_channel_handle_extended_data2: how stderr data is handled (ChannelOptions).</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_handle_extended_data2", CallingConvention = CallingConvention.Cdecl)]
		public static extern int z(IntPtr channel, int ignoreMode);

		/// <summary>libssh2_channel_get_exit_status: the exit code of the channel's command once it
		/// has ended (0 before the server has sent it).</summary>
		[DllImport(Libssh2Native.LibraryName, EntryPoint = "libssh2_channel_get_exit_status", CallingConvention = CallingConvention.Cdecl)]
		public static extern int t1(IntPtr channel);
	}
}
