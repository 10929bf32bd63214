using System;
using System.ComponentModel;
using System.Threading;

namespace MeldeTia
{
	/// <summary>
	/// Holds the status of a background operation for the views that show it: its progress while
	/// it runs, or the error that ended it. Status is null while nothing is running.
	/// </summary>
	public class OperationStatusReporter : INotifyPropertyChanged
	{
		public abstract class StatusBase
		{
			public abstract bool ShowCancelButton { get; }

			public class Error : StatusBase
			{
				public readonly Exception Exception;

				public Error(Exception exception)
				{
					Exception = exception;
				}

				/// <summary>
				/// An error stays shown until it is dismissed with the same button.
				/// </summary>
				public override bool ShowCancelButton => true;
			}

			public class Progress : StatusBase
			{
				public readonly string Message;
				/// <summary>
				/// From 0 to 1; NaN when the progress is unknown.
				/// </summary>
				public readonly double Value;
				internal readonly CancellationTokenSource Cancellation;

				public Progress(string message, double value = double.NaN, CancellationTokenSource cancellation = null)
				{
					Message = message;
					Value = value;
					Cancellation = cancellation;
				}

				public override bool ShowCancelButton => Cancellation != null;
			}
		}

		StatusBase _Status;

		public StatusBase Status
		{
			get => _Status;
			set
			{
				_Status = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Cancels the running operation, or dismisses the error that the last one ended with.
		/// </summary>
		public void CancelOperationsOrDismissErrors()
		{
			var status = _Status;
			if (status is StatusBase.Progress progress)
				progress.Cancellation?.Cancel();
			else if (status is StatusBase.Error)
				Status = null;
		}
	}
}
