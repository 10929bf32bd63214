using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Carries JSON messages over a stream, each one preceded by a "Content-Length: N" header and an
/// empty line, as the debug adapter protocol frames them. N counts the UTF-8 bytes of the body.
/// </summary>
public class HeaderBasedMessageTransport : IDisposable
{
	readonly Stream m_Stream;
	readonly object m_WriteLock = new object();

	/// <summary>
	/// Where the session writes the program output and, when asked, the messages themselves. May
	/// be null.
	/// </summary>
	public readonly ILogSink2 Log;

	public HeaderBasedMessageTransport(Stream stream, ILogSink2 log)
	{
		m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
		Log = log;
	}

	public void WriteMessage(JObject message)
	{
		byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
		byte[] header = Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n");
		// One writer at a time, so the header and body of two messages never interleave.
		lock (m_WriteLock)
		{
			m_Stream.Write(header, 0, header.Length);
			m_Stream.Write(body, 0, body.Length);
			m_Stream.Flush();
		}
	}

	/// <summary>
	/// Blocks until a whole message has arrived. Returns null when the stream ends between
	/// messages; a stream that ends inside a message, or a message without a length, throws.
	/// </summary>
	public JObject ReadMessage()
	{
		int contentLength = -1;
		bool sawHeader = false;
		for (;;)
		{
			string line = ReadHeaderLine();
			if (line == null)
			{
				if (!sawHeader)
					return null;
				throw new EndOfStreamException("The debug adapter closed the connection inside a message header");
			}
			if (line.Length == 0)
			{
				// Empty lines before the first header are skipped; after the headers the body follows.
				if (sawHeader)
					break;
				continue;
			}

			sawHeader = true;
			int colon = line.IndexOf(':');
			if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
			{
				if (!int.TryParse(line.Substring(colon + 1).Trim(), out contentLength) || contentLength < 0)
					throw new InvalidDataException("Invalid message header: " + line);
			}
		}

		if (contentLength < 0)
			throw new InvalidDataException("A message from the debug adapter has no Content-Length header");

		byte[] body = new byte[contentLength];
		int done = 0;
		while (done < contentLength)
		{
			int got = m_Stream.Read(body, done, contentLength - done);
			if (got <= 0)
				throw new EndOfStreamException("The debug adapter closed the connection inside a message");
			done += got;
		}
		return JObject.Parse(Encoding.UTF8.GetString(body));
	}

	/// <summary>
	/// Reads one header line without its CR LF; null at the end of the stream.
	/// </summary>
	string ReadHeaderLine()
	{
		var sb = new StringBuilder();
		for (;;)
		{
			int b = m_Stream.ReadByte();
			if (b < 0)
				return sb.Length == 0 ? null : sb.ToString();
			if (b == '\n')
				break;
			sb.Append((char)b);
		}
		if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
			sb.Length--;
		return sb.ToString();
	}

	public void Dispose()
	{
		m_Stream.Dispose();
	}
}
