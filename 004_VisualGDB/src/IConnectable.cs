/// <summary>
/// A background operation whose progress a window shows while it runs (the indexing or reference
/// search that ICppProjectServiceHost.DisplayReferenceSearchOperation hands over): its current
/// status, and a way to stop it.
/// </summary>
public interface IConnectable
{
	StatusReport Status { get; }

	/// <summary>
	/// Stops the operation, waiting up to timeout milliseconds for it to end.
	/// </summary>
	void Cancel(int timeout);
}
