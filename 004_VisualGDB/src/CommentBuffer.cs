/*
 * Collects emitted comment text in a single StringBuilder; TakeText yields null when nothing was
 * written. WriteText and WriteMarker are virtual hooks for subclasses, and Indent is adjusted by
 * code-block toggles and read by newline handling.
 */
using System.Text;

public class CommentBuffer
{
	private int m_Indent;

	public int Indent
	{
		get { return m_Indent; }
		internal set { m_Indent = value; }
	}

	public void Write(string text)
	{
		m_Builder.Append(text);
	}

	public string TakeText()
	{
		if (m_Builder.Length != 0)
			return m_Builder.ToString();
		return null;
	}

	public void EnsureSpace()
	{
		if (m_Builder.Length > 0 && !char.IsWhiteSpace(m_Builder[m_Builder.Length - 1]))
			m_Builder.Append(' ');
	}

	public virtual void WriteText(string text)
	{
		Write(text);
	}

	public virtual void WriteMarker(string marker, bool isStart)
	{
	}

	private StringBuilder m_Builder = new StringBuilder();

	public static class Markers
	{
		public const string CodeMarker = "$code";
	}
}
