/*
 * Holds one quoted source line: the file name, the line number and the line's text.
 */
namespace GalleRio.GUI
{
	public struct CodeQuote
	{
		public string FileName;
		public int LineNumber;
		public string LineContent;
	}
}
