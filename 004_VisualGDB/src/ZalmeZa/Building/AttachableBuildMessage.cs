using ZalmeZa.Parsing.BuildLog;

namespace ZalmeZa.Building
{
	/// <summary>
	/// A parsed build message as one shared object, so that the log line that produced it and the
	/// message list can refer to the same message (BuildMessage itself is a struct).
	/// </summary>
	public class AttachableBuildMessage
	{
		public readonly BuildMessage Message;

		public ParsedBuildMessageType Type => Message.Type;

		public AttachableBuildMessage(BuildMessage message)
		{
			Message = message;
		}
	}
}
