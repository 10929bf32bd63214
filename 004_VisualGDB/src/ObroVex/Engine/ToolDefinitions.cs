using System.Linq;
using ObroVex.Interfaces;
using ZalmeZa.FileFormats;

namespace ObroVex.Engine
{
	/// <summary>
	/// The tools offered to the model in a chat request: the JSON schemas of a tool set's tools,
	/// sent as the request's "tools" list.
	/// </summary>
	public class ToolDefinitions : IRequestBodyCustomizer
	{
		public readonly JSONObject.Dictionary[] Tools;

		public ToolDefinitions(JSONObject.Dictionary[] tools)
		{
			Tools = tools;
		}

		/// <summary>
		/// Null when there is no tool to offer, so that the request goes without a tools list.
		/// </summary>
		public static ToolDefinitions FromDictionaries(JSONObject.Dictionary[] tools)
		{
			if (tools == null || tools.Length == 0)
				return null;
			return new ToolDefinitions(tools);
		}

		public void ModifyPromptPayload(JSONObject.Dictionary payload)
		{
			payload["tools"] = new JSONObject.List(Tools.Cast<JSONObject>().ToArray());
		}
	}
}
