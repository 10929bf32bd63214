/// <summary>
/// Single-method contract that handles an event given its source, context and an ActionStore.
/// </summary>
public interface IEventSink
{
	void Handle(EventSource source, EventContext context, ActionStore actions);
}
