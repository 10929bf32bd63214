using System.IO;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A row of a memory view whose loaded words can be written out.
	/// </summary>
	public interface IExportableRow
	{
		/// <summary>
		/// Writes the words from startIndex up to limitIndex; returns the bytes written, or -1 when
		/// they are not loaded.
		/// </summary>
		int TryExportRange(Stream stream, int startIndex, int limitIndex);
	}
}
