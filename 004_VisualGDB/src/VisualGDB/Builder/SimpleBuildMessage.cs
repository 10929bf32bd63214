using ZalmeZa.Parsing.BuildLog;

namespace VisualGDB.Builder
{
	/// <summary>
	/// A build log line with the error or warning it shows, in the form MSBuild reports messages:
	/// 1-based line and column, and Raw for any other line (notes included).
	/// </summary>
	public class SimpleBuildMessage
	{
		public readonly string RawLine;
		public readonly SimpleBuildMessageType Type;
		public readonly string File;
		public readonly int Line;
		public readonly int Column;
		/// <summary>
		/// The text of the message; null for a raw line.
		/// </summary>
		public readonly string EffectiveMessage;

		public SimpleBuildMessage(string rawLine, BuildMessage message)
		{
			RawLine = rawLine;
			if (message.Message == null)
				return;
			switch (message.Type)
			{
				case ParsedBuildMessageType.Error: Type = SimpleBuildMessageType.Error; break;
				case ParsedBuildMessageType.Warning: Type = SimpleBuildMessageType.Warning; break;
				default: return;
			}
			EffectiveMessage = message.Message;
			if (message.Location.bValid)
			{
				File = message.Location.sFile ?? message.Location.file;
				Line = message.Location.Line + 1;
				Column = message.Location.Column + 1;
			}
		}
	}
}
