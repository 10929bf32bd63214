using System;
using System.IO;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A command that runs for the smart terminal: what it prints (OutputStream), what it reads
	/// (InputStream) and its end. Disposing it stops the command if it still runs.
	/// </summary>
	public interface IPresentableTerminalSession : IDisposable
	{
		TerminalSessionSetup Setup { get; }

		Stream OutputStream { get; }

		Stream InputStream { get; }

		/// <summary>
		/// Tells the command the new size of the terminal (where it runs in one).
		/// </summary>
		void SendTerminalSize(TerminalDimensions size);

		/// <summary>
		/// The exit code once the command has ended within the timeout (milliseconds); null while
		/// it runs.
		/// </summary>
		int? TryWait(int timeout);
	}
}
