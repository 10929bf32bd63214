namespace ObroVex.Interfaces
{
	/// <summary>
	/// Follows a model run: shows its progress and tells it when the user has stopped it.
	/// </summary>
	public interface IModelRunProgress
	{
		bool IsCancellationRequested { get; }
		void NotifyProgress(StatusReport report);
	}
}
