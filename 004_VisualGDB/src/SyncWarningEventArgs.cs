/// <summary>
/// A warning reported during a synchronization (see ISyncReporter.OnWarning).
/// </summary>
public class SyncWarningEventArgs
{
	public SyncWarning Warning;

	public override string ToString() => Warning?.ToString() ?? "";
}
