/*
 * Defines three progress modes and an observable task contract. The contract exposes status text,
 * progress, a running flag and cancellation. It also accepts a completion handler on an optional
 * dispatcher and returns a disposable registration.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MeldeTia.Tasks
{
	public enum TaskProgressMode
	{
		None,
		Indefinite,
		Definite
	}

	public interface ITaskWithProgress : INotifyPropertyChanged
	{
		string StatusText { get; }
		TaskProgressMode ProgressMode { get; }
		double Progress { get; }
		bool IsRunning { get; }
		void Cancel();
		IDisposable WhenDone(Action<Task<object>> handler, Dispatcher specificDispatcher = null);
	}
}
