using System.Text;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// Turns the UTF-8 bytes of a channel into text block by block; a character split between two
	/// blocks is completed with the next one.
	/// </summary>
	public class TerminalTextDecoder
	{
		readonly Decoder _Decoder = new UTF8Encoding(false).GetDecoder();

		public string Decode(byte[] data, int offset, int count)
		{
			var chars = new char[_Decoder.GetCharCount(data, offset, count)];
			int done = _Decoder.GetChars(data, offset, count, chars, 0);
			return new string(chars, 0, done);
		}
	}
}
