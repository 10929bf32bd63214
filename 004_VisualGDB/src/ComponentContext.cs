using ZalmeZa.FileFormats;

/// <summary>
/// One tool call that the model asked for in its reply: the call as the model sent it
/// ({"id": ..., "function": {"name": ..., "arguments": ...}}) and the reply that the tool gives,
/// which goes back to the model as a tool message under the same call ID.
/// </summary>
public class ComponentContext
{
	public readonly JSONObject.Dictionary Data;

	/// <summary>
	/// The ID that the tool message answering this call carries; null when the model sent none.
	/// </summary>
	public readonly string CallID;

	/// <summary>
	/// The name of the called tool; null when the call names none, so that no tool takes it.
	/// </summary>
	public readonly string FunctionName;

	/// <summary>
	/// The tool's reply text; null until a tool has run.
	/// </summary>
	public string Response;

	public ComponentContext(JSONObject.Dictionary data)
	{
		Data = data;
		CallID = (data?.TryLookupValue("id") as JSONObject.String)?.Value;
		FunctionName = (data?.TryLookupByPath("function.name") as JSONObject.String)?.Value;
	}

	/// <summary>
	/// Takes the text as the tool's reply, as it is, whatever its style.
	/// </summary>
	public void FillFromResult(string text, OutputStyle style)
	{
		Response = text;
	}

	/// <summary>
	/// The call as a session transcript shows it: the tool's name with the arguments the model
	/// gave, then the tool's reply.
	/// </summary>
	public string ToForUI()
	{
		string arguments = (Data?.TryLookupByPath("function.arguments") as JSONObject.String)?.Value;
		return string.Format("{0}({1}) => {2}", FunctionName, arguments, Response);
	}
}
