using System.ComponentModel;

namespace MeldeTia.Tasks
{
	/// <summary>Provides an object that represents a running task.</summary>
	public interface IRunningTask : INotifyPropertyChanged
	{
		/// <summary>Indicates a flag whether a task is running.</summary>
		bool IsRunning { get; }
		/// <summary>A status message of a task.</summary>
		StatusReport StatusMessage { get; }
		/// <summary>Attempts canceling a task.</summary>
		void Cancel();
		/// <summary>Waits completion of a task.</summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns><c>true</c> if the task has completed; otherwise <c>false</c> if it timed out.</returns>
		bool TryWait(int timeout);
	}
}
