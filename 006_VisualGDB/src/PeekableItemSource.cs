/*
 * Serves Peek Definition sessions for VisualGDB buffers. AugmentPeekSession converts the session's
 * trigger point into a buffer offset, asks the EngineClient's k2 for a PeekSource at that offset,
 * and adds one PeekItem. PeekItem is both the peekable item and its own result source. Its
 * FindResults resolves the definition through the PeekSource's f call with GotoDefn and forwards
 * progress and cancellation through PeekProgressReporter. It then adds one result to the
 * collection. A path containing "://" is opened with the remote source file editor factory, and
 * any other path is opened as a local file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.PlatformUI;
using ZalmeZa;
using ZalmeZa.Editor.Coordinates;
using Task = System.Threading.Tasks.Task;

internal partial class PeekableItemSource : IPeekableItemSource
{
    private EngineClient source;
    private readonly ITextBuffer m_textBuffer;
    
    public PeekableItemSource(EngineClient p_source, ITextBuffer storyboardTextBuffer, IPeekResultFactory peekResultFactory)
    {
        source = p_source;
        m_textBuffer = storyboardTextBuffer;
        m_PeekResultFactory = peekResultFactory;
    }

    public void AugmentPeekSession(IPeekSession peekSession, IList<IPeekableItem> peekableItems)
    {
        try
        {
            // The trigger point is a tracking point; mapping it to the current snapshot and
            // converting it to int gives the character offset in the buffer.
            int point = peekSession.GetTriggerPoint(m_textBuffer).GetPoint(m_textBuffer.CurrentSnapshot);

            PeekSource symbol = source.k2(point);

            // The session's relationship name becomes both the name and the display name of the
            // item's single relationship.
            peekableItems.Add(new PeekItem(symbol, peekSession.RelationshipName, m_PeekResultFactory));
        }
        catch (Exception e)
        {
            // If k2 or the item construction throws, nothing is added to the list, so this buffer
            // contributes no peek item to the session.
            Diagnostics2.Log.Error(e, "AugmentPeekSession() failed");
        }
    }

    private partial class PeekItem : IPeekableItem, IPeekResultSource
    {
        private class PeekRelationship : IPeekRelationship
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
        }

        private class PeekResultDisplay : IPeekResultDisplayInfo2
        {
            public PeekResultDisplay(DefinitionResult info)
            {
                // The title shows only the file-name part of the path, so "/src/main.c" becomes
                // "main.c"; the label is the text from info.a.
                Title = Path.GetFileName(info.b);
                Label = info.a;
            }


            public string Label { get; private set; }

            public object LabelTooltip => null;

            public string Title { get; private set; }

            public object TitleTooltip => null;

            /// <summary>
            /// Both the start and the length are zero, so no part of the label is marked as the
            /// token.
            /// </summary>
            public int StartIndexOfTokenInLabel { get; set; } = 0;

            public int LengthOfTokenInLabel { get; set; } = 0;

            #region IDisposable Support

            public void Dispose()
            {
            }

            #endregion
        }

        /// <summary>
        /// Adapts the engine's progress and cancellation interface to the peek callback and token
        /// of one FindResults call.
        /// </summary>
        private class PeekProgressReporter : CancellableProgress
        {
            private IFindPeekResultsCallback m_Callback;
            private readonly CancellationToken m_token;

            public PeekProgressReporter(IFindPeekResultsCallback callback, CancellationToken token)
            {
                m_Callback = callback;
                m_token = token;
            }

            /// <summary>
            /// Cancellation is polled through this property, so it only takes effect when the
            /// engine checks it.
            /// </summary>
            public bool IsCancelled => m_token.IsCancellationRequested;

            public void ReportProgress(double p_Progress)
            {
                // A fraction is scaled to a percentage and truncated by the cast, so 0.375 reports
                // 37.
                m_Callback.ReportProgress((int)(p_Progress * 100));
            }
        }

        private PeekSource m_symbol;
        private IEnumerable<IPeekRelationship> m_Relationships;

        public PeekItem(PeekSource symbol, string type, IPeekResultFactory factory)
        {
            m_symbol = symbol;
            m_Factory = factory;
            this.Relationships = new[] { new PeekRelationship { DisplayName = type, Name = type } };
        }

        public string DisplayName => "Peek Result";

        public IEnumerable<IPeekRelationship> Relationships
        {
            get { return m_Relationships; }
            set { m_Relationships = value; }
        }

        public IPeekResultSource GetOrCreateResultSource(string relationshipName)
        {
            // The item returns itself for any relationship name, so results always come from this
            // object's FindResults.
            return this;
        }

        public void FindResults(string relationshipName, IPeekResultCollection resultCollection, CancellationToken cancellationToken, IFindPeekResultsCallback callback)
        {
            try
            {
                // No view is passed, and line and column are -1, unlike NavigableSymbol.Navigate,
                // which passes the caret position.
                DefinitionResult info = m_symbol.f(VSConstants.VSStd97CmdID.GotoDefn, null, -1, -1, new PeekProgressReporter(callback, cancellationToken));

                SourceRange Relevant = info.c;

                // A "://" in the path selects the Create overload that takes an editor factory
                // GUID, so such a path opens in the remote source file editor; the full span and
                // the identifying span are the same range.
                if (info.b.Contains("://"))
                    resultCollection.Add(
                        m_Factory.Create(
                            new PeekResultDisplay(info),
                            default(ImageMoniker),
                            info.b,
                            Relevant.InclusiveStart.Line, Relevant.InclusiveStart.CharOffset, Relevant.ExclusiveEnd.Line,
                            Relevant.ExclusiveEnd.CharOffset,
                            Relevant.InclusiveStart.Line, Relevant.InclusiveStart.CharOffset,
                            Relevant.ExclusiveEnd.Line, Relevant.ExclusiveEnd.CharOffset,
                            false,
                            typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory).GUID));
                else
                    resultCollection.Add(
                        m_Factory.Create(
                            new PeekResultDisplay(info),
                            info.b,
                            Relevant.InclusiveStart.Line, Relevant.InclusiveStart.CharOffset, Relevant.ExclusiveEnd.Line,
                            Relevant.ExclusiveEnd.CharOffset,
                            Relevant.InclusiveStart.Line, Relevant.InclusiveStart.CharOffset));
            }
            catch (Exception ex)
            {
                // Failures are reported through the callback instead of being thrown, so the peek
                // session can show the error.
                callback.ReportFailure(ex);
            }
        }
    }

    #region IDisposable Support

    public void Dispose()
    {
    }

    #endregion
}
