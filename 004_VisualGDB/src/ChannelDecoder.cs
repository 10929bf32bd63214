using System.Text;

/// <summary>
/// Turns the bytes of one output stream into text. A UTF-8 sequence split between two reads is
/// kept until its remaining bytes arrive.
/// </summary>
public class ChannelDecoder
{
	readonly Decoder decoder = Encoding.UTF8.GetDecoder();

	public string Decode(byte[] data, int offset, int count)
	{
		char[] chars = new char[decoder.GetCharCount(data, offset, count)];
		int done = decoder.GetChars(data, offset, count, chars, 0);
		return new string(chars, 0, done);
	}
}
