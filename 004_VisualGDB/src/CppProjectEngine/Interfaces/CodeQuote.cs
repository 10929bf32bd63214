/*
 * Holds one quoted source line with its file name and line number.
 */
namespace CppProjectEngine.Interfaces
{
	public struct CodeQuote
	{
		public string FileName, LineContent;
		public int LineNumber;
	}
}
