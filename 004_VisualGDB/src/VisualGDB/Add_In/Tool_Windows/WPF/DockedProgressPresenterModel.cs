using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using Dravidor.GUI.Portable.Legacy;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The models that progress presenters (the itemized progress window) bind to.
	/// </summary>
	public class DockedProgressPresenterModel
	{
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
