using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using GardaTec;
using ObroVex.Engine;
using ObroVex.Interfaces;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The AI diagnostics window that the package's AIDiagnosticsToolWindowObject hosts: the model
	/// runs of the engine's chat log, newest first, and for the selected one the messages that were
	/// sent, the text that came back and how the run ended.
	/// </summary>
	public class AIDiagnosticsToolWindow
	{
		public readonly ViewModel Model;

		public AIDiagnosticsToolWindow(AIEngine engine)
		{
			Model = new ViewModel(engine.ChatLog);
		}

		public class ViewModel : IPortableToolWindow
		{
			readonly ChatLog _Log;
			readonly DockPanel _Control = new DockPanel();
			readonly ListBox _Requests = new ListBox { MinHeight = 120 };
			readonly TextBox _Details = new TextBox { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			public ViewModel(ChatLog log)
			{
				_Log = log;
				DockPanel.SetDock(_Requests, Dock.Top);
				_Control.Children.Add(_Requests);
				_Control.Children.Add(_Details);
				_Requests.SelectionChanged += (s, e) => ShowDetails();
				_Log.RequestsChanged += (s, e) => _Control.Dispatcher.BeginInvoke(new Action(Refresh));
				Refresh();
			}

			public string Name => "AI Diagnostics";

			public object Control => _Control;

			/// <summary>
			/// The caption never changes.
			/// </summary>
			public event EventHandler TitleChanged { add { } remove { } }

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			void Refresh()
			{
				var selected = _Requests.SelectedItem;
				_Requests.ItemsSource = Enumerable.Reverse(_Log.Requests).ToArray();
				_Requests.SelectedItem = selected;
				ShowDetails();
			}

			void ShowDetails()
			{
				_Details.Text = (_Requests.SelectedItem as ChatLog.Request) is ChatLog.Request r ? Describe(r) : "";
			}

			/// <summary>
			/// The request as text: model, URLs, each message under its origin, then the reply (or
			/// the text received so far) and the figures of the run or its error.
			/// </summary>
			static string Describe(ChatLog.Request request)
			{
				var sb = new StringBuilder();
				sb.AppendLine(request.Title + " - " + request.RunInfo?.ModelName + " - " + request.State + " (" + request.StartTime + ", " + (int)request.Duration.TotalMilliseconds + " ms)");
				foreach (var url in request.URLs)
					sb.AppendLine(url);
				foreach (var message in request.Messages)
				{
					sb.AppendLine();
					sb.AppendLine("[" + message.Origin + "]");
					sb.AppendLine((message as TextChatMessage)?.Text ?? (message as ToolChatMessage)?.Text);
				}

				sb.AppendLine();
				if (request.State == ChatLog.RequestState.Completed)
				{
					foreach (var reply in request.Outcome.Messages ?? new ChatMessageBase[0])
					{
						sb.AppendLine("[" + reply.Origin + "]");
						sb.AppendLine((reply as TextChatMessage)?.Text);
					}
					var summary = request.Outcome.Summary;
					sb.AppendLine($"{summary.PromptTokens} prompt tokens, {summary.ResponseTokens} response tokens, cost {summary.TotalCost}");
				}
				else
				{
					sb.AppendLine(request.ReceivedText);
					if (request.Error != null)
						sb.AppendLine("Error: " + request.Error.Message);
				}

				return sb.ToString();
			}
		}
	}
}
