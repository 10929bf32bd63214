/// <summary>
/// One task that a multi-step AI reply queued while it is carried out (a tool call of the
/// reply), as MultiStepProgress lists it by its title.
/// </summary>
public class QueuedTask
{
	public readonly string Title;

	public QueuedTask(string title)
	{
		Title = title;
	}

	public override string ToString() => Title;
}
