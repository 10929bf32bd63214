namespace ObroVex.Interfaces
{
	/// <summary>
	/// One run of a chat model over a prepared conversation.
	/// </summary>
	public interface ChatModelRunner
	{
		ModelRunOutcome Execute(IHttpRequestContext session);
	}
}
