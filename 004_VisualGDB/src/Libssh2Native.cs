using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke binding to the native libssh2 library (libssh2.so.1 on Linux through the dllmap in
/// VisualGDBCore.dll.config, libssh2.dll on Windows). Calls on a session in non-blocking mode
/// return LIBSSH2_ERROR_EAGAIN until they can complete; FileSystemProvider.RunBlocking repeats them.
/// </summary>
public static class Libssh2Native
{
	internal const string LibraryName = "libssh2";

	public const int LIBSSH2_ERROR_SOCKET_RECV = -43;
	public const int LIBSSH2_ERROR_EAGAIN = -37;
	public const int LIBSSH2_ERROR_TIMEOUT = -9;

	public const int LIBSSH2_SESSION_BLOCK_INBOUND = 1;
	public const int LIBSSH2_SESSION_BLOCK_OUTBOUND = 2;

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_close(IntPtr channel);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_eof(IntPtr channel);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_free(IntPtr channel);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_send_eof(IntPtr channel);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_flush_ex(IntPtr channel, int streamid);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe IntPtr libssh2_channel_read_ex(IntPtr channel, int stream_id, byte* buf, UIntPtr buflen);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern unsafe IntPtr libssh2_channel_write_ex(IntPtr channel, int stream_id, byte* buf, UIntPtr buflen);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_channel_process_startup(IntPtr channel, [MarshalAs(UnmanagedType.LPStr)] string request, uint request_len, [MarshalAs(UnmanagedType.LPStr)] string message, uint message_len);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_session_block_directions(IntPtr session);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr libssh2_channel_open_ex(IntPtr session, [MarshalAs(UnmanagedType.LPStr)] string channel_type, uint channel_type_len, uint window_size, uint packet_size, IntPtr message, uint message_len);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_session_last_errno(IntPtr session);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_init(int flags);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr libssh2_session_init_ex(IntPtr alloc, IntPtr free, IntPtr realloc, IntPtr abstractData);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);

	/// <summary>The socket is an int on POSIX and a SOCKET (pointer-sized) on Windows.</summary>
	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_userauth_password_ex(IntPtr session, [MarshalAs(UnmanagedType.LPStr)] string username, uint username_len, [MarshalAs(UnmanagedType.LPStr)] string password, uint password_len, IntPtr passwd_change_cb);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, [MarshalAs(UnmanagedType.LPStr)] string username, uint username_len, [MarshalAs(UnmanagedType.LPStr)] string publickey, [MarshalAs(UnmanagedType.LPStr)] string privatekey, [MarshalAs(UnmanagedType.LPStr)] string passphrase);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_session_disconnect_ex(IntPtr session, int reason, [MarshalAs(UnmanagedType.LPStr)] string description, [MarshalAs(UnmanagedType.LPStr)] string lang);

	[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
	public static extern int libssh2_session_free(IntPtr session);

	public const int SSH_DISCONNECT_BY_APPLICATION = 11;

	public const uint LIBSSH2_CHANNEL_WINDOW_DEFAULT = 2 * 1024 * 1024;
	public const uint LIBSSH2_CHANNEL_PACKET_DEFAULT = 32768;
}
