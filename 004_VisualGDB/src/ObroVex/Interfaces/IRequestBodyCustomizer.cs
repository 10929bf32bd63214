using ZalmeZa.FileFormats;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// Adds what a scenario needs (for example, the tools the model may call) to the JSON body of a
	/// chat request.
	/// </summary>
	public interface IRequestBodyCustomizer
	{
		void ModifyPromptPayload(JSONObject.Dictionary payload);
	}
}
