/*
 * Adds error-context handling for templates, actions that replace the prompt, and the tokenizer
 * that highlights @-references. LoadTemplate fills the list of offered error sets and picks one.
 * The lookup, error-fixing reuse and modal-reply paths replace the prompt text and record whether
 * it came from an error-fixing prompt. CompletionEditorHost tokenizes each prompt line, skips
 * fenced blocks, and produces PromptTagData tokens only for references found in allReferences.
 * TagHighlighter then adds a glyph to technique references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using MeldeTia.Tools;
using ObroVex.GUI.DialogWindows;
using ObroVex.GUI.Models.PromptEditor;
using ObroVex.Session;
using ObroVex.Templates;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using static ObroVex.Session.SavedAISession.PostprocessingResults;

public partial class PromptViewModel
{
    /// <summary>
    /// Fill the list of error sets offered for the template and select the preferred one
    /// </summary>
    /// <param name="host">Document the template is applied to</param>
    /// <param name="template">AI template being applied</param>
    /// <param name="saveSelection">Whether to remember the selected error source in the session</param>
    public void LoadTemplate(IDocumentHost host, AdvancedPromptTemplate template, bool saveSelection)
    {
        // Templates that do not handle build-error fixing get no error sets and a cleared
        // selection.
        if (ErrorSetContext.HandlesBuildErrorFixing(template))
        {
            ErrorSetProvider errorSetProvider = _engine.Host.ErrorSetProvider;

            var errorSets = errorSetProvider.GetErrorSets(default(ErrorSetQuery), host.Options.Path);
            var preferredSource = _engine.Host.Solution.Sessions.SavedSession.PreferredErrorSource;

            IOutlineNode selected = null;

            // A named scope that has its own source forces that source as the selection. The
            // source is appended to the list when the provider did not return it, so the list
            // always contains the selected item.
            if (_engine.Scope is ScopeBase.NamedScope namedScope && namedScope.Source != null)
            {
                selected = namedScope.Source ??
                           (errorSets != null ? errorSets.FirstOrDefault() : null);
                if (selected != null && errorSets?.Contains(selected) != true)
                    errorSets = errorSets.AppendSlow(selected).ToArray();
            }
            else
            {
                // Otherwise the set whose Text equals the session's saved preference is chosen, or
                // else the first set. For example, with sets "Build" and "Analyzer" and the
                // preference "Analyzer", "Analyzer" is selected; with no match, "Build" is chosen;
                // with no sets, the selection is null.
                selected = errorSets?.FirstOrDefault(x => x.Text == preferredSource) ?? errorSets?.FirstOrDefault();
            }

            AllErrorSets = errorSets;
            // The list is assigned before the selection so that the selected node is already among
            // the offered items.
            SetSelectedErrorSet(selected, saveSelection);
        }
        else
        {
            AllErrorSets = null;
            SetSelectedErrorSet(null, saveSelection);
        }
    }

    internal void SetIncludedErrorCount(int count)
    {
        // A non-negative count makes IncludedErrorSummary show the number.
        errorFromContext = count;
        OnPropertyChanged(nameof(IncludedErrorSummary));
    }

    public void ClearPrompt()
    {
        Prompt = "";
        // Clearing also drops the error-fixing mark, since the text no longer comes from that
        // prompt.
        ReusedErrorFixingPrompt = false;
    }

    /// <summary>
    /// Let the user pick a prompt from the prompt lookup dialog
    /// </summary>
    /// <param name="cmd">Execution context</param>
    public void ShowPromptLookup(AIEngine cmd)
    {
        var selectedPrompt = PromptLookupDialog.Run(cmd.Editor.GUIService, cmd.PromptModel, cmd.Editor.IDE.SolutionExtensions.PerIDEProductDirectory);
        // A null result from the lookup leaves the prompt and the flag untouched.
        if (selectedPrompt != null)
        {
            Prompt = selectedPrompt;
            ReusedErrorFixingPrompt = false;
        }
    }

    /// <summary>
    /// Replace the prompt with the error-fixing prompt available for the document
    /// </summary>
    /// <param name="cmd">Execution context</param>
    /// <param name="host">Document to look up the prompt for</param>
    internal void ReuseErrorFixingPrompt(AIEngine cmd, IDocumentHost host)
    {
        var prompt = cmd.PromptModel.GetErrorFixingPrompt(host);
        // When the document has no error-fixing prompt, both the text and the flag stay as they
        // were.
        if (prompt != null)
        {
            Prompt = prompt;
            ReusedErrorFixingPrompt = true;
        }
    }

    public StatusReport ModalReplyStatus
    {
        get { return modalReplyStatus; }
        private set
        {
            modalReplyStatus = value;
            OnPropertyChanged(nameof(ModalReplyStatus));
        }
    }

    internal void SetModalResponse(IDEControlSummary.ModalResponseToUser reply)
    {
        // Only a Basic reply supplies its own message; any other reply, including null, produces
        // an "Unknown error" status. The prompt text is cleared afterwards.
        ModalReplyStatus = (reply as IDEControlSummary.ModalResponseToUser.Basic)?.ToStatusMessage() ?? new StatusReport(MeldeTia.StatusReportType.Error, "Unknown error");
        Prompt = null;
    }

    /*********** Tokenization handler ***********/
    class TagHighlighter : IEditorBackend
    {
        PromptViewModel _this;
        public TagHighlighter(PromptViewModel owner)
        {
            _this = owner;
        }

        public void OnLineTokenized(LineTokenizedContext line)
        {
            // A null token list is treated as empty.
            foreach (var v in line.Tokens.EnsureNotNull())
            {
                if (v.Kind is PromptTagData tag)
                {
                    var model = new ReferenceResolver(tag.Reference, line, v.Start, v.End, tag);
                    // Only technique references get the Steps glyph over the token's range; file
                    // and symbol tags rely on colouring through PromptTagData.
                    if (model.Reference is PromptBasedReference.TechniqueReference)
                    {
                        var glyph = ZalmeZa.Tools.CommonVectorGlyph.Steps;
                        line.RegisterSymbolIconForString(SourceRange.MakeSingleLine(line.LineIndex, v.Start, v.End), _this.documentHandle, new TokenMark[] { new TagMark(glyph, TagMarkKind.Glyph, tag) });
                    }
                }
            }
        }
    }

    class PromptTagData : IColorMappable
    {
        public readonly PromptTagType TagType;
        public readonly PromptBasedReference Reference;
        object presenterCache;

        public PromptTagData(PromptTagType tagType, PromptBasedReference reference)
        {
            TagType = tagType;
            Reference = reference;
        }

        public ItemFlags Flags => ItemFlags.None;

        /// <summary>
        /// Colour lookup receives the tag type, so tags of the same type are mapped alike.
        /// </summary>
        public object RawValueForColorMapping => TagType;

        public object PresenterCache
        {
            get { return presenterCache; }
            set { presenterCache = value; }
        }
    }

    class ContinuationState : TokenizerState
    {
        /// <summary>
        /// All fenced lines share one instance, and IsSameState compares by type, so any two
        /// ContinuationState objects count as equal.
        /// </summary>
        public static readonly ContinuationState Instance = new ContinuationState();

        public bool IsSameState(TokenizerState other)
        {
            return other is ContinuationState;
        }
    }

    class CompletionEditorHost : CompletionBase, FormatterState
    {
        readonly PromptViewModel owner;

        public CompletionEditorHost(PromptViewModel owner)
        {
            this.owner = owner;
        }

        public void HandleClickWithModifiers(ClickArgs args)
        {
        }

        /// <summary>
        /// The host serves as its own tokenizer; the other members here do nothing or return empty
        /// values.
        /// </summary>
        public FormatterState Tokenizer => this;

        public TokenizationRequest CreateTokenizationRequestTemplate()
        {
            return null;
        }

        public SourceRange GetWordExtents(SourceCoordinates position, RangeOptions options)
        {
            return SourceRange.Invalid;
        }

        public TextOrCallback<IndexedHandler> HandleSmartIndentation(SourceCoordinates position, string text, CompletionRequest request)
        {
            return default(TextOrCallback<IndexedHandler>);
        }

        public IEnumerable<LineToken> TokenizeLine(TokenizationRequest request, ref TokenizerState state)
        {
            // A fence line toggles the state: the first fence opens a block and the next closes
            // it, and neither fence line gets tokens. For example, the lines "a", fence, "@x",
            // fence, "@y" leave "@x" untokenized and let "@y" be parsed.
            if (PromptParser.IsFenceLine(request.SourceString))
            {
                if (state is ContinuationState)
                    state = null;
                else
                    state = ContinuationState.Instance;
                return null;
            }

            if (state is ContinuationState)
                return null;

            List<PromptParser.ParsedReference> parsedReferences = PromptParser.ParseReferences(request.SourceString);
            if (parsedReferences.IsNullOrEmpty())
                return null;

            var tokens = new List<LineToken>();
            foreach (var parsed in parsedReferences)
            {
                // Parsed names whose key is not in allReferences get no token and stay plain text.
                if (owner.allReferences.TryGetValue(parsed.Key, out PromptBasedReference reference))
                {
                    // Reference kinds other than technique, file and symbol are skipped as well.
                    if (reference is PromptBasedReference.TechniqueReference)
                        tokens.Add(new LineToken(new PromptTagData(PromptTagType.Technique, reference), parsed.Start, parsed.End, request.SourceString));
                    else if (reference is PromptBasedReference.FileReference)
                        tokens.Add(new LineToken(new PromptTagData(PromptTagType.File, reference), parsed.Start, parsed.End, request.SourceString));
                    else if (reference is PromptBasedReference.SymbolReference)
                        tokens.Add(new LineToken(new PromptTagData(PromptTagType.Symbol, reference), parsed.Start, parsed.End, request.SourceString));
                }
            }
            // When a line has parsed references but none of them are known, this list is empty
            // rather than null.
            return tokens;
        }
    }

    public class ExpandedPromptOption : Dravidor.GUI.Portable.Controls.Basic.SplitButtonOption, IExpandedPromptAlternative
    {
        public readonly ExpandedInstructions.Option option;

        public ExpandedPromptOption(PromptViewModel editor, ExpandedInstructions.Option instruction)
        {
            option = instruction;
            Text = option.Title;
            // Clicking replaces the whole prompt with the option's instructions, while the button
            // itself shows only the title.
            Click += (s, a) => editor.Prompt = option.Instructions;
        }

        public string Prompt => option.Instructions;
    }
}
