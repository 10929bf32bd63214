/*
 * Fills Quick Info tooltips in two passes. On the first AugmentQuickInfoSession call, a
 * QuickInfoJob submits an AdvancedQuickInfoRequest to the parser on its own thread and then posts
 * ReportResults to the captured dispatcher. If content comes back, the job opens a fresh Quick
 * Info session, and that session's augment call finds Content, appends it, and clears the job. The
 * pendingQITask field carries state between these passes; while a job's thread is still alive, no
 * new job is started.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using ZalmeZa.Editor.Coordinates;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using CppProjectEngine.Parser;
using ZalmeZa.Parsing;

class QuickInfoSource : IQuickInfoSource
{
	IQuickInfoBroker _QuickInfoBroker;
	CodeSource model;
	Microsoft.VisualStudio.Text.ITextBuffer _subjectBuffer;

	/// <summary>
	/// Captured on the constructing thread; the job's results are posted back to this dispatcher.
	/// </summary>
	Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

	public QuickInfoSource(CodeSource model, Microsoft.VisualStudio.Text.ITextBuffer subjectBuffer, IQuickInfoBroker quickInfoBroker)
	{
		this.model = model;
		_QuickInfoBroker = quickInfoBroker;
		_subjectBuffer = subjectBuffer;
	}

	/// <summary>
	/// Holds the job whose result is still awaited, or whose content is ready for the next session.
	/// </summary>
	QuickInfoJob pendingQITask;

	public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> qiContent, out ITrackingSpan applicableToSpan)
	{
		applicableToSpan = null;

		var svcObj = model.Language?.Configuration2 as CppLanguageService.CppLanguageServiceObject;
		// When the setting disables Quick Info, the method returns with applicableToSpan left
		// null.
		if (svcObj != null && svcObj.Settings?.Other.DisableQuickInfo == true)
			return;

		var triggerPoint = session.GetTriggerPoint(_subjectBuffer.CurrentSnapshot).Value;

		if (AppHost.Instance.GetGeneralSettings()?.IsAggressiveParsingDisabled() ?? false)
			return;

		// Second pass: the finished content is appended and the job is released. Otherwise,
		// TryCancel returns true when no job exists or its thread has ended; if the thread is
		// still running, it requests cancellation and returns false, so no new job starts on this
		// call.
		if (pendingQITask?.Content != null)
		{
			applicableToSpan = pendingQITask.AppendContent(session, qiContent);
			pendingQITask = null;
		}
		else if (pendingQITask?.TryCancel() ?? true)
		{
			var parser = model.Language?.Configuration2?.Parser as ISourceParseRequestSink;
			if (parser != null)
			{
				var line = triggerPoint.GetContainingLine();
				// The column is the offset from the line start: position 105 on a line starting at
				// 100 gives column 5.
				pendingQITask = new QuickInfoJob(this, session, triggerPoint, parser, new AdvancedQuickInfoRequest(model.Host?.Navigation,
                    model.GetBufferInfo(null), new SourceCoordinates(line.LineNumber, triggerPoint.Position - line.Start)));
				pendingQITask.Start2(dispatcher);
			}
		}
	}
	void session_Dismissed(object sender, EventArgs e) { }

	public void Dispose()
	{
	}

	class QuickInfoJob
	{
		readonly QuickInfoSource owner;
		readonly ISourceParseRequestSink parser;
		readonly AdvancedQuickInfoRequest request;
		ITrackingPoint triggerPoint;
		Microsoft.VisualStudio.Text.Editor.ITextView view;
		readonly ITextSnapshot triggerSnapshot;
		bool trackMouse;
		System.Threading.Thread thread;

		public AdvancedQuickInfoResult Result { get { return request.Result; } }

		public object Content { get; private set; }

		public QuickInfoJob(QuickInfoSource owner, IQuickInfoSession session, SnapshotPoint triggerPoint, ISourceParseRequestSink parser, AdvancedQuickInfoRequest request)
		{
			this.owner = owner;
			this.parser = parser;
			this.request = request;
			// A tracking point is stored so the new session can be opened at the same place; the
			// snapshot captured here is used later to compute the span.
			this.triggerPoint = session.GetTriggerPoint(owner._subjectBuffer);
			view = session.TextView;
			triggerSnapshot = owner._subjectBuffer.CurrentSnapshot;
			trackMouse = session.TrackMouse;
		}

		public bool TryCancel()
		{
			// A job with no thread, or with a finished thread, counts as cancellable.
			if (thread?.IsAlive != true)
				return true;
			request.Cancel();
			return false;
		}

		public void Start2(Dispatcher dispatcher)
		{
			thread = new System.Threading.Thread(() =>
			{
				try
				{
					parser.Submit(request);
					// Results are reported on the dispatcher thread; if Submit throws, the error
					// is logged and nothing is reported.
					dispatcher.BeginInvoke(new Action(ReportResults));
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Extended QuickInfo failed");
				}
			});
			thread.Start();
		}

		public void ReportResults()
		{
			try
			{
				// Null content clears the pending job so the next hover starts fresh. Non-null
				// content keeps the job and opens a new session that re-enters
				// AugmentQuickInfoSession.
				Content = Result?.GetValue();
				if (Content != null)
					owner._QuickInfoBroker.CreateQuickInfoSession(view, triggerPoint, true).Start();
				else if (owner.pendingQITask == this)
					owner.pendingQITask = null;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "Failed to report results");
			}
		}

		public ITrackingSpan AppendContent(IQuickInfoSession session, IList<object> qiContent)
		{
			if (Result != null && Content != null)
			{
				// WPF elements are wrapped in QuickInfoContent; any other content is added as is.
				if (Content is System.Windows.FrameworkElement)
					qiContent.Add(new PeekableQuickInfoSourceProvider.QuickInfoContent { Content = Content });
				else
					qiContent.Add(Content);

				// StartOffset is relative to the trigger line, so the line start is added: a line
				// starting at 200 with StartOffset 4 and Length 6 covers 204 to 210.
				return triggerSnapshot.CreateTrackingSpan(Result.StartOffset + (int)triggerPoint.GetPoint(triggerSnapshot).GetContainingLine().Start, Result.Length, SpanTrackingMode.EdgeExclusive);
			}
			return null;
		}
	}
}
