/// <summary>
/// An internal event of a synchronization, for the diagnostic log (see ISyncReporter.LogInternalEvent).
/// </summary>
public class ed3
{
	public readonly string Text;

	public ed3(string text)
	{
		Text = text;
	}

	public override string ToString() => Text;
}
