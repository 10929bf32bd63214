using System.IO;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A plug-in's target that can read a named pipe (FIFO) on the target, through which a test
	/// program sends its reports.
	/// </summary>
	public interface ITargetWithRawPipes
	{
		/// <summary>
		/// A stream of what is written to the pipe at path; it ends when the writer closes it.
		/// </summary>
		Stream OpenPipeForReading(string path);
	}
}
