/// <summary>
/// An internal event of a synchronization, for the diagnostic log (see ISyncReporter.LogInternalEvent).
/// </summary>
public class SyncInternalEvent
{
	public readonly string Text;

	public SyncInternalEvent(string text)
	{
		Text = text;
	}

	public override string ToString() => Text;
}
