using System;
using System.ComponentModel;
using System.Windows.Controls;
using GardaTec;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The AI session window that the package's AISessionToolWindowObject hosts: the AI editing
	/// session that is shown (its SessionModel, an AIEditSession's view), with the session's state,
	/// its step count and the reply that the running step streams. The prompt editor's @-tags
	/// link through PromptReferenceLinkSource to this model.
	/// </summary>
	public class AdvancedLinearSessionWindow
	{
		public readonly ModelImpl Model;

		public AdvancedLinearSessionWindow(AIEngine engine)
		{
			Model = new ModelImpl(engine);
		}

		public class ModelImpl : IPortableToolWindow
		{
			readonly DockPanel _Control = new DockPanel();
			readonly TextBlock _Summary = new TextBlock();
			readonly TextBox _Reply = new TextBox { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			AIChatView _SessionModel;
			ObservableTextBuffer _ShownReply;
			IDisposable _ReplySubscription;

			public readonly AIEngine Engine;

			public ModelImpl(AIEngine engine)
			{
				Engine = engine;
				DockPanel.SetDock(_Summary, Dock.Top);
				_Control.Children.Add(_Summary);
				_Control.Children.Add(_Reply);
				Refresh();
			}

			/// <summary>
			/// The session that the window shows (null: none); setting it moves the window's
			/// subscription to the new session and retitles the window.
			/// </summary>
			public AIChatView SessionModel
			{
				get => _SessionModel;
				set
				{
					if (_SessionModel != null)
						_SessionModel.PropertyChanged -= OnSessionPropertyChanged;
					_SessionModel = value;
					if (_SessionModel != null)
						_SessionModel.PropertyChanged += OnSessionPropertyChanged;
					Refresh();
					TitleChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public string Name => _SessionModel == null ? "AI Session" : "AI Session - " + _SessionModel.SessionState;

			public object Control => _Control;

			public event EventHandler TitleChanged;

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(AIChatView.SessionState))
					TitleChanged?.Invoke(this, EventArgs.Empty);
				_Control.Dispatcher.BeginInvoke(new Action(Refresh));
			}

			void Refresh()
			{
				var session = _SessionModel;
				if (session == null)
				{
					_Summary.Text = "No AI session is active.";
					ShowReply(null);
					return;
				}

				_Summary.Text = $"{session.StepCount} steps done. " + (session.IsRunning ? session.CurrentStatus?.Text ?? "Running..." : session.RequestContext.PrimaryScopeAnnotationText);
				ShowReply(session.ActiveAIModelRequest);
			}

			/// <summary>
			/// Follows the reply that the running step streams; the text stays shown once the step
			/// has ended.
			/// </summary>
			void ShowReply(ObservableTextBuffer reply)
			{
				if (reply == null || reply == _ShownReply)
					return;
				_ShownReply = reply;
				_Reply.Text = "";
				_ReplySubscription?.Dispose();
				_ReplySubscription = reply.Subscribe((buffer, newText) => _Control.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (buffer == _ShownReply)
						_Reply.AppendText(newText);
				})));
			}
		}
	}
}
