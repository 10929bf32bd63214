/// <summary>
/// A warning reported during a synchronization (see ISyncReporter.OnWarning).
/// </summary>
public class SyncWarningEventArgs
{
	public SyncWarning b;

	public override string ToString() => b?.ToString() ?? "";
}
