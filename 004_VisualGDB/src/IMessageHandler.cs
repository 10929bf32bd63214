/// <summary>
/// Contract that takes build event sinks, action providers and exceptions, and can flush.
/// </summary>
public interface IMessageHandler
{
	void Handle(IBuildEventSink sink);
	void Flush();
	void HandleError(System.Exception exception);
	void Notify(IActionProvider provider);
}
