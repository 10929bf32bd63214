/*
 * Decides for each typed character whether to open an @-reference completion popup at the cursor,
 * and runs the background parse that matches the prompt's @-references against the stored ones.
 * When it is constructed, the parse job takes a snapshot of the reference dictionary and the
 * prompt text, then works on its own thread. It resolves symbol references that have no file
 * through the host's error-set provider. Finally it posts its result back through the dispatcher
 * to OnActiveModelCreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObroVex.GUI.PromptCompletionPopup;
using ObroVex.Session;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public partial class PromptViewModel
{
    private void ProcessPromptCompletionCharacter(EditorEventArgs e, char typedChar)
    {
        // No popup opens without a docked editor to show it, and none opens while another is
        // already open.
        if (Editor == null || activeModel != null)
            return;

        try
        {
            var currentPosition = e.Edit.Position;
            // Lines that TokenizeLine marked with ContinuationState, which are inside a fenced
            // block, get no completion.
            if (PromptDocument.GetLineState(currentPosition.Line) is ContinuationState)
                return;

            string expression = PromptDocument.MergedDocument.GetLine(currentPosition.Line).Text.Substring(0, currentPosition.CharOffset);
            string filter = null;
            // When the typed character is not '@', the popup reopens only if the text after the
            // last '@' is still a single reference name. The anchor moves back to that '@', and
            // the name typed so far becomes the filter. For example, the line "fix @fo" with the
            // cursor after "o" gives aposition 4, filter "fo" and anchor column 4.
            if (typedChar != '@')
            {
                int aposition = expression?.LastIndexOf('@') ?? -1;
                if (aposition < 0)
                    return;

                currentPosition = new SourceCoordinates(currentPosition.Line, aposition);
                filter = expression.Substring(aposition + 1);
                expression = expression.Substring(0, aposition);

                int nameEnd = 0;
                PromptParser.SkipReferenceName(filter, ref nameEnd);
                // If the name scan stops before the end of the filter, the cursor is past the
                // reference and no popup opens.
                if (nameEnd < filter.Length)
                    return;
            }
            else
                currentPosition = e.Edit.Range.InclusiveStart;

            // Get the final expression to query
            expression = PromptDocument.MergedDocument.GetLine(currentPosition.Line).Text.Substring(0, currentPosition.CharOffset);
            // The popup opens only at the start of a line or after whitespace. In the example
            // above, the text before column 4 is "fix ", which ends in a space, so a popup
            // filtered by "fo" appears. For "a@b", the text before the '@' ends in "a", so nothing
            // opens.
            if (string.IsNullOrEmpty(expression) || char.IsWhiteSpace(expression[expression.Length - 1]))
            {
                ModelImpl completionModel = new ModelImpl(currentPosition, PromptDocument, this._engine.Host, this.targetFile, filter);
                // The model is tracked before the popup is shown so that further typing does not
                // start a second popup; the Dismissed handler clears it.
                activeModel = completionModel;
                completionModel.ReferenceCommitted += OnReferenceCommitted;
                completionModel.Dismissed += OnCompletionPopupClosed;
                this.Editor.ShowCompletionPopup(new CompletionPopupRequest(completionModel, currentPosition));
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the edit handler does not throw.
            LoggerExtensions.LogError(PromptDocument, ex, "failed to process @-completion");
        }
    }

    class PromptParseJob : BuildOptions, ParseJobInterface, IReadyState
    {
        readonly Dictionary<string, PromptBasedReference> references;

        //Used to discard outdated results
        public readonly int generation;
        readonly string prompt;
        readonly PromptViewModel owner;

        public PromptParseJob(PromptViewModel owner, int generation)
        {
            this.owner = owner;

            // The dictionary is copied so that references committed later do not change it while
            // the worker thread reads it.
            references = new Dictionary<string, PromptBasedReference>(this.owner.allReferences);
            this.generation = generation;
            prompt = this.owner.Prompt;

            // Creating the job is enough to start the parse, which runs on a dedicated thread.
            new Thread(DoWork).Start();
        }

        public bool IsReady => owner.IsDisposed;
        /// <summary>
        /// A job of a disposed prompt is no longer wanted.
        /// </summary>
        public bool CancellationToken => owner.IsDisposed;
        public UiDispatcher Dispatcher => owner._engine.Host.Dispatcher;

        void DoWork()
        {
            var compileCommandFilesToResolve = new List<PromptBasedReference>();
            try
            {
                foreach (var collectionRef in PromptParser.ParseReferences(prompt))
                {
                    // Only references whose key occurs in the prompt text and is already known are
                    // kept; stored references that are no longer in the text are left out of the
                    // result.
                    if (references.TryGetValue(collectionRef.Key, out PromptBasedReference usableReference))
                        compileCommandFilesToResolve.Add(usableReference);
                }

                // Symbols that already have a file need no lookup.
                var symbolsToResolve = compileCommandFilesToResolve.OfType<PromptBasedReference.SymbolReference>().ArrayWhere(x => x.File == null);
                if (symbolsToResolve.Length > 0)
                {
                    var resolved = symbolsToResolve.ArraySelect(x => new SymbolResolution(x));
                    owner._engine.Host.ErrorSetProvider.ResolveSymbols(this, new ResolvedSymbols(resolved));

                    foreach (var r in resolved)
                        r.ApplyResolution();
                }
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogError(owner._engine.Host, ex, "failed to parse the prompt");
            }
            finally
            {
                // The result is posted even after a failure, so the owner always clears
                // activeModelCreationClient and can start the next parse.
                owner._engine.Host.Dispatcher.InvokeAsync(() => owner.OnActiveModelCreated(this, compileCommandFilesToResolve.ToArray()), DispatchPriority.NonInteractive);
            }
        }

        public void ReportStatus(StatusReport status)
        {
        }

        public IDisposable ScheduleWork(Action cancelWorkRequested, bool cancellable = false)
        {
            return null;
        }

        class SymbolResolution : SymbolResolutionBase
        {
            public readonly PromptBasedReference.SymbolReference Symbol;

            public SymbolResolution(PromptBasedReference.SymbolReference symbol) : base(LanguageRegistry.Default, symbol.LanguageID, symbol.CanonicalID, null)
            {
                Symbol = symbol;
            }

            internal void ApplyResolution()
            {
                // Each valid definition overwrites the previous one, so the last valid result
                // wins; if there is none, File stays unchanged.
                foreach (var c in Results)
                {
                    if (c.IsValidDefinitionRange)
                    {
                        Symbol.File = new PromptBasedReference.FileReference { FullPath = c.File.FileName };
                        Symbol.PersistentReference = c.File.PersistentFileReference;
                    }
                }
            }
        }
    }
}
