using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Legacy;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The models that progress presenters (the itemized progress window) bind to. An instance is
	/// the progress area docked in a window (the GDB session window): while it is active, the IDE
	/// runs itemized operations there instead of in a progress window of their own.
	/// </summary>
	public class DockedProgressPresenterModel
	{
		readonly UiDispatcher _Invoker;
		DynamicItemizedProgressContext _CurrentOperation;

		public DockedProgressPresenterModel(UiDispatcher invoker)
		{
			_Invoker = invoker;
		}

		/// <summary>
		/// Set while the window that shows the presenter follows a debug session; only then do
		/// operations run in it.
		/// </summary>
		public bool IsActive { get; set; }

		/// <summary>
		/// The operation that the presenter shows; null when none runs.
		/// </summary>
		public DynamicItemizedProgressContext CurrentOperation => _CurrentOperation;

		public event Action CurrentOperationChanged;

		/// <summary>
		/// The session has ended: no further operations run here, and the one running is asked to
		/// stop.
		/// </summary>
		public void Deactivate()
		{
			IsActive = false;
			_CurrentOperation?.Abort();
		}

		/// <summary>
		/// Runs an itemized operation (its tasks named by stages) and shows its progress here until
		/// it ends; on a GUI thread the operation runs on a thread of its own while the GUI thread
		/// keeps pumping. Returns false, running nothing, when the presenter is inactive or shows
		/// another operation. An exception of the operation reaches the caller.
		/// </summary>
		public bool RunItemizedOperation(Action<IItemizedProgressReporter> action, string caption, string[] stages)
		{
			if (!IsActive || _CurrentOperation != null)
				return false;

			ExceptionDispatchInfo error = null;
			using (var ctx = new DynamicItemizedProgressContext(_Invoker, caption, stages))
			{
				SetCurrentOperation(ctx);
				try
				{
					if (Dispatcher.FromThread(Thread.CurrentThread) == null)
						action(ctx);
					else
					{
						var frame = new DispatcherFrame();
						var worker = new Thread(() =>
						{
							try
							{
								action(ctx);
							}
							catch (Exception ex)
							{
								error = ExceptionDispatchInfo.Capture(ex);
							}
							finally
							{
								frame.Continue = false;
							}
						});
						worker.SetApartmentState(ApartmentState.STA);
						worker.Start();
						Dispatcher.PushFrame(frame);
						worker.Join();
					}
				}
				catch (Exception ex)
				{
					ctx.OnExceptionCaught(ex);
					throw;
				}
				finally
				{
					SetCurrentOperation(null);
				}

				if (error != null)
				{
					ctx.OnExceptionCaught(error.SourceException);
					error.Throw();
				}
			}
			return true;
		}

		void SetCurrentOperation(DynamicItemizedProgressContext operation)
		{
			_CurrentOperation = operation;
			CurrentOperationChanged?.Invoke();
		}

		public enum ItemState
		{
			Pending,
			Running,
			Succeeded,
			Failed,
			Skipped,
		}

		/// <summary>
		/// One task of an itemized operation, as its list shows it.
		/// </summary>
		public class ProgressItem : ObservableBase
		{
			ItemState _State;

			public ProgressItem(string text)
			{
				Text = text;
			}

			public string Text { get; }

			public ItemState State
			{
				get => _State;
				set
				{
					_State = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The progress of an operation made of several tasks, reported from the thread that runs
		/// it and shown on the GUI thread: the list of tasks with their states, the text and
		/// progress of the current one, and the log. The user can abort it.
		/// </summary>
		public class DynamicItemizedProgressContext : ObservableBase, IItemizedProgressReporter, IDisposable
		{
			readonly UiDispatcher _Invoker;
			readonly StringBuilder _Log = new StringBuilder();
			int _CurrentStage = -1;
			volatile bool _Aborted, _Disposed;
			string _TaskText;
			double _TaskProgress;
			bool _TaskProgressKnown;

			public DynamicItemizedProgressContext(UiDispatcher invoker, string caption, string[] stages)
			{
				_Invoker = invoker;
				Caption = caption;
				Items = new ObservableCollection<ProgressItem>((stages ?? new string[0]).Select(s => new ProgressItem(s)));
				CurrentStage = 0;
			}

			public string Caption { get; }

			public ObservableCollection<ProgressItem> Items { get; }

			public string TaskText
			{
				get => _TaskText;
				private set
				{
					_TaskText = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// The part of the current task that is done, from 0 to 1, while TaskProgressKnown.
			/// </summary>
			public double TaskProgress
			{
				get => _TaskProgress;
				private set
				{
					_TaskProgress = value;
					OnPropertyChanged();
				}
			}

			public bool TaskProgressKnown
			{
				get => _TaskProgressKnown;
				private set
				{
					_TaskProgressKnown = value;
					OnPropertyChanged();
				}
			}

			public string LogText => _Log.ToString();

			/// <summary>
			/// Runs the change on the GUI thread; changes that arrive after disposal are dropped.
			/// </summary>
			void Update(Action action)
			{
				_Invoker.InvokeAsync(() =>
				{
					if (!_Disposed)
						action();
				});
			}

			void CheckAborted()
			{
				if (_Aborted && ThrowIfCanceled)
					throw new OperationCanceledException();
			}

			void SetState(int index, ItemState state)
			{
				Update(() =>
				{
					if (index >= 0 && index < Items.Count)
						Items[index].State = state;
				});
			}

			public int CurrentStage
			{
				get => _CurrentStage;
				set
				{
					CheckAborted();
					if (value == _CurrentStage)
						return;
					_CurrentStage = value;
					Update(() =>
					{
						TaskText = null;
						TaskProgressKnown = false;
						if (value >= 0 && value < Items.Count && Items[value].State == ItemState.Pending)
							Items[value].State = ItemState.Running;
					});
				}
			}

			public void ReportTaskProgress(string text = null)
			{
				CheckAborted();
				Update(() =>
				{
					TaskText = text;
					TaskProgressKnown = false;
				});
			}

			public void ReportTaskProgress(long done, long total, string text = null)
			{
				CheckAborted();
				Update(() =>
				{
					TaskText = text;
					TaskProgressKnown = total > 0;
					TaskProgress = total > 0 ? Math.Min(1.0, (double)done / total) : 0;
				});
			}

			public void ReportTaskCompletion(bool success)
			{
				SetState(_CurrentStage, success ? ItemState.Succeeded : ItemState.Failed);
				CurrentStage = _CurrentStage + 1;
			}

			public void SkipCurrentTask()
			{
				SetState(_CurrentStage, ItemState.Skipped);
				CurrentStage = _CurrentStage + 1;
			}

			public void FlagTaskAsSkipped(int index)
			{
				SetState(index, ItemState.Skipped);
			}

			public void AppendLogLine(string line)
			{
				Update(() =>
				{
					_Log.AppendLine(line);
					OnPropertyChanged(nameof(LogText));
				});
			}

			/// <summary>
			/// Called when the operation has thrown: its current task is marked failed and the
			/// error goes to the log.
			/// </summary>
			public void OnExceptionCaught(Exception ex)
			{
				if (!(ex is OperationCanceledException))
					SetState(_CurrentStage, ItemState.Failed);
				AppendLogLine(ex.Message);
			}

			public bool IsAborted => _Aborted;

			public event ThreadStart Aborted;

			public bool ThrowIfCanceled { get; set; } = true;

			/// <summary>
			/// The user's request to stop the operation (the Abort button).
			/// </summary>
			public void Abort()
			{
				if (_Aborted)
					return;
				_Aborted = true;
				Aborted?.Invoke();
			}

			public void Dispose()
			{
				_Disposed = true;
			}
		}
	}
}
