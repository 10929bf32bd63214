using System;

/// <summary>
/// A negative result code of a native libssh2 call.
/// </summary>
public class Libssh2Error : Exception
{
	public readonly int ErrorCode;

	public Libssh2Error(int errorCode)
		: base(FormatMessage(errorCode))
	{
		ErrorCode = errorCode;
	}

	static string FormatMessage(int errorCode)
	{
		switch (errorCode)
		{
			case Libssh2Native.LIBSSH2_ERROR_EAGAIN:
				return "libssh2 error " + errorCode + ": operation would block";
			case Libssh2Native.LIBSSH2_ERROR_TIMEOUT:
				return "libssh2 error " + errorCode + ": timeout";
			case Libssh2Native.LIBSSH2_ERROR_SOCKET_RECV:
				return "libssh2 error " + errorCode + ": connection lost";
			default:
				return "libssh2 error " + errorCode;
		}
	}
}
