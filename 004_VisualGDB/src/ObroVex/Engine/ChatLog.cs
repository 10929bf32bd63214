using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// The AI engine's record of the model runs it sent (what the AI diagnostics window lists): each
	/// request with its title, model, messages and tools, the reply text as it arrives, and how the
	/// run ended. A request is also what the run talks through: its HTTP requests go out over the
	/// engine's transport, its streamed text reaches the caller's buffer, and its progress and
	/// cancellation are those of the caller's background task.
	/// </summary>
	public class ChatLog
	{
		readonly HttpTransport _Transport;
		readonly List<Request> _Requests = new List<Request>();

		public ChatLog(HttpTransport transport)
		{
			_Transport = transport;
		}

		/// <summary>
		/// Raised (on the thread of the run) when a request is added or ends.
		/// </summary>
		public event EventHandler RequestsChanged;

		public Request[] Requests
		{
			get
			{
				lock (_Requests)
					return _Requests.ToArray();
			}
		}

		/// <summary>
		/// Records a new request; the run executes through it and then calls Complete or Fail.
		/// The task and the reply buffer may be null.
		/// </summary>
		public Request BeginRequest(string title, ModelRunInfo runInfo, ChatMessageBase[] messages, UiDispatcher.BackgroundTask task, ObservableTextBuffer replyText, IRequestBodyCustomizer tools)
		{
			var request = new Request(this, title, runInfo, messages, task, replyText, tools);
			lock (_Requests)
				_Requests.Add(request);
			RequestsChanged?.Invoke(this, EventArgs.Empty);
			return request;
		}

		public enum RequestState
		{
			Running,
			Completed,
			Failed,
		}

		public class Request : IHttpRequestContext, IModelRunProgress, IDisposable
		{
			readonly ChatLog _Log;
			readonly UiDispatcher.BackgroundTask _Task;
			readonly ObservableTextBuffer _ReplyText;
			readonly StringBuilder _ReceivedText = new StringBuilder();
			readonly List<string> _URLs = new List<string>();

			public readonly string Title;
			public readonly ModelRunInfo RunInfo;
			public readonly ChatMessageBase[] Messages;
			public readonly IRequestBodyCustomizer Tools;
			public readonly DateTime StartTime = DateTime.Now;

			public RequestState State { get; private set; }
			public ModelRunOutcome Outcome { get; private set; }
			public Exception Error { get; private set; }
			public TimeSpan Duration { get; private set; }

			internal Request(ChatLog log, string title, ModelRunInfo runInfo, ChatMessageBase[] messages, UiDispatcher.BackgroundTask task, ObservableTextBuffer replyText, IRequestBodyCustomizer tools)
			{
				_Log = log;
				Title = title;
				RunInfo = runInfo;
				Messages = messages ?? new ChatMessageBase[0];
				_Task = task;
				_ReplyText = replyText;
				Tools = tools;
			}

			/// <summary>
			/// The text received so far (streamed chunks, or the whole reply of a run that did not
			/// stream).
			/// </summary>
			public string ReceivedText
			{
				get
				{
					lock (_ReceivedText)
						return _ReceivedText.ToString();
				}
			}

			/// <summary>
			/// The URLs the run requested, in order.
			/// </summary>
			public string[] URLs
			{
				get
				{
					lock (_URLs)
						return _URLs.ToArray();
				}
			}

			public Stream ExecuteGetRequest(HttpRequest request)
			{
				lock (_URLs)
					_URLs.Add(request.URL);
				return _Log._Transport.Send(request);
			}

			public void CallbackHandler(string text, int kind)
			{
				lock (_ReceivedText)
					_ReceivedText.Append(text);
				_ReplyText?.Append(text);
			}

			public IModelRunProgress LiveTraceManager => this;

			public bool IsCancellationRequested => _Task?.CancelRequested ?? false;

			public void NotifyProgress(StatusReport report) => _Task?.ReportProgress(report);

			public void Complete(ModelRunOutcome outcome)
			{
				Outcome = outcome;
				End(RequestState.Completed);
			}

			public void Fail(Exception ex)
			{
				Error = ex;
				End(RequestState.Failed);
			}

			void End(RequestState state)
			{
				State = state;
				Duration = DateTime.Now - StartTime;
				_Log.RequestsChanged?.Invoke(_Log, EventArgs.Empty);
			}

			/// <summary>
			/// A request that is left without Complete or Fail (the run threw before either)
			/// ends as failed.
			/// </summary>
			public void Dispose()
			{
				if (State == RequestState.Running)
					Fail(new OperationCanceledException("The request was abandoned"));
			}

			public override string ToString() => Title + " (" + RunInfo?.ModelName + "): " + State;
		}
	}
}
