using ZalmeZa.FileFormats;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// A request context that also wants the JSON fields of a reply beyond its text (the reasoning
	/// details and the tool calls).
	/// </summary>
	public interface IRawResponseSink
	{
		void NotifyAIReply(JSONObject.Dictionary extraFields);
	}
}
