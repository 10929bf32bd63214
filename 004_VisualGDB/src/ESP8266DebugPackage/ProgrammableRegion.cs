/*
 * Describes one region to program: its offset, size and source file.
 */
using System.IO.Compression;

namespace ESP8266DebugPackage
{
	public struct ProgrammableRegion
	{
		public int Offset;
		public int Size;
		public string FileName;
	}
}
