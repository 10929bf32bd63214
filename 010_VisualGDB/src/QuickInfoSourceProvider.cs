/*
 * Supplies Quick Info tooltips for VisualGDB C/C++ buffers in two passes. The provider creates a
 * QuickInfoSource only when the buffer's CppSource accepts TryEnableQuickInfo. On the first hover,
 * AugmentQuickInfoSession adds nothing: it builds a request for the trigger point's line and
 * column and starts a QuickInfoComputation on a background thread. When parsing ends, ShowResult
 * is posted to the dispatcher captured when the source was built. If the result yields content, a
 * fresh session is started through the broker, and that second AugmentQuickInfoSession call finds
 * the stored content, adds it and clears the computation.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using CppLanguageService;
using CppProjectEngine.Parser;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;

[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB QuickInfo Source")]
[Export(typeof(IQuickInfoSourceProvider))]
internal class QuickInfoSourceProvider : IQuickInfoSourceProvider
{
    /// <summary>
    /// Backing field for the imported broker, which is handed to each QuickInfoSource so late
    /// results can open their own session.
    /// </summary>
    private IQuickInfoBroker broker;

    /// <summary>
    /// MEF fills this through the setter when the provider is composed.
    /// </summary>
    [Import]
    internal IQuickInfoBroker QuickInfoBroker
    {
        get
        {
            return broker;
        }
        set
        {
            broker = value;
        }
    }

    public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
        try
        {
            if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Log.w1.l("Not a CppEngine source. Skipping QuickInfoSource creation");
                return null;
            }
            if (textBuffer.Properties.ContainsProperty(typeof(CppSource)))
            {
                CppSource property = textBuffer.Properties.GetProperty<CppSource>(typeof(CppSource));
                // A null CppSource and a false return from TryEnableQuickInfo both fall through to
                // returning null.
                if (property?.TryEnableQuickInfo() == true)
                {
                    Log.w1.l("Creating QuickInfoSource for " + textBuffer?.ToString());
                    return new QuickInfoSource(property, textBuffer, QuickInfoBroker);
                }
                Log.w1.l("No source associated with " + textBuffer?.ToString() + ". Cannot create a peekable item source.");
            }
            else
            {
                Log.w1.l("No backend client found. Could not create the PeekableItemSource");
            }
            return null;
        }
        catch (Exception exception)
        {
            Log.w1.j(exception, "Failed to create a PeekableItemSource");
            return null;
        }
    }

    /// <summary>
    /// Wraps WPF element content for the Quick Info presenter. Both properties return false, so the
    /// tooltip is neither held open nor treated as hovered.
    /// </summary>
    internal class InteractiveQuickInfoContent : ContentControl, IInteractiveQuickInfoContent
    {
        public bool KeepQuickInfoOpen => false;

        public bool IsMouseOverAggregated => false;
    }
}

internal class QuickInfoSource : IQuickInfoSource, IDisposable
{
    private IQuickInfoBroker broker;

    private CppSource source;

    private ITextBuffer buffer;

    private QuickInfoComputation computation;

    /// <summary>
    /// Captured on the thread that constructs the source, and ShowResult is later queued to this
    /// thread.
    /// </summary>
    private Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

    public QuickInfoSource(CppSource source, ITextBuffer buffer, IQuickInfoBroker broker)
    {
        this.source = source;
        this.broker = broker;
        this.buffer = buffer;
    }

    public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
    {
        applicableToSpan = null;
        // Any null along this settings chain counts as not disabled.
        if ((source.CppService?.m_2 as CppLanguageServiceObject)?.Settings?.Other.DisableQuickInfo ?? false)
        {
            return;
        }
        // The trigger point is mapped into this buffer's current snapshot, and .Value assumes the
        // session has a point there.
        SnapshotPoint triggerPoint = ((IIntellisenseSession)session).GetTriggerPoint(this.buffer.CurrentSnapshot).Value;
        // When the host check returns true, the session gets nothing; a null anywhere in that
        // chain lets the request go on.
        if (ExtensibilityHelper.Host.k1()?.i5() ?? false)
        {
            return;
        }
        // Second pass: finished content is used once, and the field is cleared so the next hover
        // starts a new computation.
        if (this.computation?.Content != null)
        {
            applicableToSpan = this.computation.AugmentSession(session, quickInfoContent);
            this.computation = null;
        }
        else if ((this.computation?.TryCancel() ?? true) && source.CppService?.m_2?.Parser is QuickInfoParser parser)
        {
            // A new computation starts only if none exists or its thread has stopped, and the
            // parser must be a QuickInfoParser. If the old thread still runs, it is asked to
            // cancel and this hover adds nothing.
            ITextSnapshotLine containingLine = triggerPoint.GetContainingLine();
            // The column is the trigger offset minus the line start. For example, position 1050 on
            // a line starting at 1040 gives column 10, paired with the zero-based line number.
            AdvancedQuickInfoRequest request = new AdvancedQuickInfoRequest(source.Context.c?.m1, (IScanner2)source.GetParseContext(null), new SourceCoordinates(containingLine.LineNumber, triggerPoint.Position - (int)containingLine.Start));
            this.computation = new QuickInfoComputation(this, session, triggerPoint, parser, request);
            // Start2 returns at once, so the session that triggered it stays empty.
            this.computation.Start2(this.dispatcher);
        }
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// One background Quick Info request, holding what is needed to reopen a session at the same
    /// spot once the parser finishes.
    /// </summary>
    private class QuickInfoComputation
    {
        private readonly QuickInfoSource owner;

        private readonly QuickInfoParser parser;

        private readonly AdvancedQuickInfoRequest request;

        private ITrackingPoint triggerPoint;

        private ITextView textView;

        /// <summary>
        /// The returned span is created on this snapshot as a tracking span, so it follows edits
        /// made while parsing ran.
        /// </summary>
        private readonly ITextSnapshot snapshot;

        private bool trackMouse;

        private object content;

        private Thread thread;

        public QuickInfoResult Result => request.Result;

        public object Content
        {
            get
            {
                return content;
            }
            private set
            {
                content = value;
            }
        }

        public QuickInfoComputation(QuickInfoSource owner, IQuickInfoSession session, SnapshotPoint point, QuickInfoParser parser, AdvancedQuickInfoRequest request)
        {
            this.owner = owner;
            this.parser = parser;
            this.request = request;
            // A tracking point, so the reopened session lands where the text has moved to in the
            // meantime.
            triggerPoint = ((IIntellisenseSession)session).GetTriggerPoint(owner.buffer);
            textView = ((IIntellisenseSession)session).TextView;
            snapshot = this.owner.buffer.CurrentSnapshot;
            trackMouse = session.TrackMouse;
        }

        public bool TryCancel()
        {
            // A computation whose thread was never started or has finished counts as cancelled,
            // which lets the caller replace it.
            if (thread?.IsAlive != true)
            {
                return true;
            }
            // The request is only flagged, and false tells the caller not to start another
            // computation while this thread runs.
            request.Cancel();
            return false;
        }

        public void Start2(Dispatcher dispatcher)
        {
            thread = new Thread(delegate
            {
                try
                {
                    // This runs on the worker thread. ShowResult is queued only after it returns.
                    // An exception skips the queueing and leaves the computation with no content,
                    // and the next hover replaces it because the thread has ended.
                    parser.b_2(request);
                    dispatcher.BeginInvoke(new Action(ShowResult));
                }
                catch (Exception ex)
                {
                    Log.n.j(ex, "Extended QuickInfo failed");
                }
            });
            thread.Start();
        }

        public void ShowResult()
        {
            try
            {
                // Runs on the dispatcher thread and turns the result into displayable content.
                Content = Result?.b_2();
                if (Content != null)
                {
                    // Opening a new session with mouse tracking re-enters AugmentQuickInfoSession,
                    // which now finds Content set.
                    owner.broker.CreateQuickInfoSession(textView, triggerPoint, true).Start();
                }
                else if (owner.computation == this)
                {
                    // The field is cleared only if this is still the current computation, so a
                    // newer one is not dropped.
                    owner.computation = null;
                }
            }
            catch (Exception ex)
            {
                Log.n.j(ex, "Failed to report results");
            }
        }

        public ITrackingSpan AugmentSession(IQuickInfoSession session, IList<object> quickInfoContent)
        {
            if (Result != null && Content != null)
            {
                // WPF elements go inside the wrapper, and other content objects are added as they
                // are.
                if (Content is System.Windows.FrameworkElement)
                {
                    quickInfoContent.Add(new QuickInfoSourceProvider.InteractiveQuickInfoContent
                    {
                        Content = this.Content
                    });
                }
                else
                {
                    quickInfoContent.Add(Content);
                }
                // The start is the line start plus an offset from the result, so that offset is
                // relative to the line. For example, line start 1040 plus offset 6 starts the span
                // at 1046, and the length also comes from the result.
                return snapshot.CreateTrackingSpan(Result.c_2() + (int)triggerPoint.GetPoint(snapshot).GetContainingLine().Start, Result.d_2(), SpanTrackingMode.EdgeExclusive);
            }
            // A null span means no content was added.
            return null;
        }
    }
}
