using System;

namespace VisualGDB.Backend.CMakeDebugger
{
	/// <summary>
	/// The byte stream that a high-level debug protocol session (HldpDebugSession) talks to its
	/// peer over; CMakeDebugSession's is a TCP connection to the CMake debug server.
	/// </summary>
	public interface HldpTransport : IDisposable
	{
		/// <summary>
		/// Reads exactly count bytes into the start of buffer, waiting at most timeout
		/// milliseconds (-1: no limit); throws when the stream ends first.
		/// </summary>
		void Read(byte[] buffer, int count, int timeout);

		void Write(byte[] data);
	}
}
