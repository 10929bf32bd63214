/*
 * Shows a saved AI session as a tree of steps and their artifacts next to a text view of the
 * selected step. Each step's messages are flattened into styled lines once, when the model is
 * built. Code fences, user input blocks and tool results become artifact nodes that record the
 * line where they start. Selecting a node loads its step's lines into one shared text buffer and a
 * backend that colors each line by its style, then moves the caret to that artifact or to the
 * step's last line.
 */
using ObroVex.Session;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ObroVex.Interfaces;
using Dravidor.GUI.Portable.Theming;
using MeldeTia.Tools;

namespace ObroVex.GUI.VirtualDocuments
{
	public partial class SavedAISessionViewer : UserControl
	{
		/// <summary>
		/// Matches a compact "name":"value" fragment with no spaces around the colon. For example,
		/// a line {"name":"Foo.cs"} names the next code snippet Foo.cs.
		/// </summary>
		private static readonly Regex _SnippetNameRegex = new Regex(@"""name"":""(?<name>[^""]+)""", RegexOptions.Compiled);

		/// <summary>
		/// Common base of step and artifact nodes; every node reports a type and a preformatted
		/// size string.
		/// </summary>
		public abstract class SavedSessionNodeBase : ScopedRegistry<SavedSessionNodeBase>
		{
			public SavedSessionNodeBase(string name) : base(name) { }

			public abstract AIArtifactType ArtifactType { get; }

			public abstract string Size { get; }
		}

		public class SavedStepNode : SavedSessionNodeBase
		{
			public int Index { get; }

			public ObroVex.Session.SavedAISession.LinearAIEditingStep Step { get; }

			public List<StyledLine> CombinedLines { get; }

			public override AIArtifactType ArtifactType => AIArtifactType.Step;

			public override string Size { get; }

			/// <summary>
			/// Walks the step's messages once and appends every line to one list. The running state
			/// below tracks an open code fence and an open user-input block, and both can stay open
			/// across several lines.
			/// </summary>
			public SavedStepNode(int index, SavedAISession.LinearAIEditingStep step) : base(GetSummary(step))
			{
				Index = index;
				Step = step;

				var allLines = new List<StyledLine>();
				var toolCallsByID = new Dictionary<string, ComponentContext>();

				bool isInsideCode = false;
				ArtifactNode codeArtifact = null;
				long codeSize = 0;

				ArtifactNode pendingInputContent = null;
				long pendingInputContentSize = 0;

				if(step.AddedMessages != null)
				{
					foreach (var msg in step.AddedMessages)
					{
						var textMsg = msg as TextChatMessage;
						if (textMsg != null)
						{
							// AI text gets the Medium style; text from any other origin gets Low
							// and is the only text scanned for user input.
							var colorType = (msg.Origin == ChatMessageOrigin.AI) ? LogLevel3.Medium : LogLevel3.Low;
							// TrimEnd also drops a trailing '\r', so each stored line maps to
							// exactly one document line after the later join with '\n'.
							var msgLines = (textMsg.Text ?? "").Split('\n').Select(l => l.TrimEnd()).ToArray();
							bool isEditMessage = (colorType == LogLevel3.Low && (textMsg.Text ?? "").Contains("=== start of instructions ==="));
							bool isInsideEditInstructions = false;

							for (int i = 0; i < msgLines.Length; i++)
							{
								var lineText = msgLines[i];
								// Index taken before the add, so it is the index of the current
								// line.
								int lineIndex = allLines.Count;
								allLines.Add(new StyledLine(colorType, lineText));

								if (lineText.StartsWith("```"))
								{
									// Any fence line ends an open user-input block.
									if (pendingInputContent != null)
									{
										pendingInputContent.SetCalculatedSize(pendingInputContentSize);
										pendingInputContent = null;
									}
									if (!isInsideCode)
									{
										string codeSnippetName = null;
										// Starts at Count - 2 because the fence line itself was
										// just added. Only the nearest non-empty line counts, and
										// it may belong to an earlier message because allLines
										// spans the whole step.
										for (int j = allLines.Count - 2; j >= 0; j--)
										{
											var pl = allLines[j];
											if (!string.IsNullOrEmpty(pl.Line))
											{
												var m = _SnippetNameRegex.Match(pl.Line);
												if (!m.Success)
													break;
												codeSnippetName = m.Groups["name"].Value;
												break;
											}
										}
										if (codeSnippetName == null)
										{
											// "```csharp" gives "csharp"; a bare "```" gives "Code
											// Snippet".
											string lang = lineText.Substring(3).Trim();
											codeSnippetName = string.IsNullOrEmpty(lang) ? "Code Snippet" : lang;
										}
										AIArtifactType t = (colorType == LogLevel3.Medium) ? AIArtifactType.IncomingSnippet : AIArtifactType.OutgoingSnippet;
										codeArtifact = new ArtifactNode(this, codeSnippetName, lineIndex, t);
										Children.Add(codeArtifact);
										isInsideCode = true;
										codeSize = 0;
									}
									else
									{
										// A closing fence stores the size collected since the
										// opening fence.
										codeArtifact?.SetCalculatedSize(codeSize);
										isInsideCode = false;
										codeArtifact = null;
									}
								}
								else if (isInsideCode)
								{
									// Counts each code line plus one for its line break; fence
									// lines are not counted. Lines of 10 and 4 characters give 16.
									codeSize += lineText.Length + 1;
								}
								else if (colorType == LogLevel3.Low)
								{
									bool isUserInputLine = false;
									if (isEditMessage)
									{
										if (lineText.Contains("=== start of instructions ==="))
										{
											isInsideEditInstructions = true;
											if (pendingInputContent == null)
											{
												// In edit messages the block starts on the line
												// after the start marker. A repeated start marker
												// does not open a second block while one is pending.
												pendingInputContent = new ArtifactNode(this, "User Input", lineIndex + 1, AIArtifactType.UserInput);
												Children.Add(pendingInputContent);
												pendingInputContentSize = 0;
											}
										}
										else if (lineText.Contains("=== end of instructions ==="))
										{
											isInsideEditInstructions = false;
											if (pendingInputContent != null)
											{
												pendingInputContent.SetCalculatedSize(pendingInputContentSize);
												pendingInputContent = null;
											}
										}
										else if (isInsideEditInstructions)
										{
											isUserInputLine = true;
											if (pendingInputContent != null)
												pendingInputContentSize += lineText.Length + 1;
										}
									}
									else
									{
										// A non-blank line is input unless the next line opens a
										// fence, so a caption directly above a code block stays
										// out of the block.
										var nextLine = msgLines.TryGet(i + 1);
										bool isNextLineCode = nextLine != null && nextLine.StartsWith("```");
										if (!string.IsNullOrWhiteSpace(lineText) && !isNextLineCode)
											isUserInputLine = true;

										if (isUserInputLine)
										{
											if (pendingInputContent == null)
											{
												pendingInputContent = new ArtifactNode(this, "User Input", lineIndex, AIArtifactType.UserInput);
												Children.Add(pendingInputContent);
												pendingInputContentSize = 0;
											}
											pendingInputContentSize += lineText.Length + 1;
										}
										else if (pendingInputContent != null)
										{
											pendingInputContent.SetCalculatedSize(pendingInputContentSize);
											pendingInputContent = null;
										}
									}
								}
							}
							// User-input blocks never span messages; an edit block without an end
							// marker is closed here.
							if (pendingInputContent != null)
							{
								pendingInputContent.SetCalculatedSize(pendingInputContentSize);
								pendingInputContent = null;
							}

							if (msg.Origin == ChatMessageOrigin.AI)
							{
								// Tool calls announced by the AI are indexed by CallID so later
								// tool messages can be matched to them. A repeated CallID
								// overwrites the earlier entry.
								var serializedToolCalls = textMsg.ParsedMetadata?.TryLookupValue("tool_calls") as ZalmeZa.FileFormats.JSONObject.List;
								if (serializedToolCalls != null)
								{
									foreach (var t in serializedToolCalls.Contents)
									{
										if (t is ZalmeZa.FileFormats.JSONObject.Dictionary d)
										{
											var call = new ComponentContext(d);
											if (call.CallID != null)
												toolCallsByID[call.CallID] = call;
										}
									}
								}
							}
						}
						else
						{
							var toolMsg = msg as ToolChatMessage;
							if (toolMsg != null)
							{
								string toolTitle = "Tool Call";
								AIArtifactType aiType = AIArtifactType.ToolCall;
								var lineColor = LogLevel3.High;
								string displayedText;
								// A matched call formats the result for display and lends its
								// function name as the node title; unmatched results are shown as
								// raw text.
								if (toolMsg.CallID != null && toolCallsByID.TryGetValue(toolMsg.CallID, out var call))
								{
									call.FillFromResult(toolMsg.Text, OutputStyle.Init);
									displayedText = call.ToForUI();
									toolTitle = call.FunctionName ?? toolTitle;
								}
								else
									displayedText = toolMsg.Text;

								// A result whose trimmed text starts with "error", in any case,
								// becomes a failed call drawn in the Trace style.
								if (toolMsg.Text != null && toolMsg.Text.Trim().StartsWith("error", StringComparison.OrdinalIgnoreCase))
								{
									aiType = AIArtifactType.FailedToolCall;
									lineColor = LogLevel3.Trace;
								}

								int lineIndex = allLines.Count;
								// A tool result is stored as one styled line per line of its text,
								// so line indexes after it match the editor's line numbers.
								foreach (var toolLine in (displayedText ?? "").Split('\n'))
									allLines.Add(new StyledLine(lineColor, toolLine.TrimEnd()));
								// The node points at the first line of the tool output.
								Children.Add(new ArtifactNode(this, toolTitle, lineIndex, aiType));
							}
						}
					}
				}

				CombinedLines = allLines;

				// Counts characters only, without line breaks, unlike artifact sizes; 2048
				// characters show as "2.0 KB".
				long totalChars = 0;
				foreach (var l in allLines)
					totalChars += l.Line?.Length ?? 0;
				Size = string.Format("{0:F1} KB", totalChars / 1024.0);
			}

			/// <summary>
			/// Known postprocessing results map to fixed labels. Any other result counts the
			/// changed files, and a null list counts as 0, giving "Edited 0 files".
			/// </summary>
			static string GetSummary(SavedAISession.LinearAIEditingStep step)
			{
				switch (step.PostprocessingResult)
				{
					case SavedAISession.PostprocessingResults.RawReply: return "Raw reply";
					case SavedAISession.PostprocessingResults.ExpandedInstructions: return "Expanded instructions";
					case SavedAISession.PostprocessingResults.StructuredReport: return "Structured report";
					case SavedAISession.PostprocessingResults.IDEControlSummary: return "IDE control";
					case SavedAISession.PostprocessingResults.EditRequest: return "Start edit mode";
					case SavedAISession.PostprocessingResults.PulledContextWithPlan: return "Pulled context + plan";
					case SavedAISession.PostprocessingResults.PulledContext: return "Pulled context";
				}

				var count = step.ActuallyChangedFiles?.Length ?? 0;
				return (count != 1) ? string.Format("Edited {0} files", count) : "Edited 1 file";
			}
		}

		/// <summary>
		/// Size stays empty until SetCalculatedSize runs; tool-call nodes never call it.
		/// </summary>
		public class ArtifactNode : SavedSessionNodeBase
		{
			public SavedStepNode Step { get; }
			
			public int StartingLineIndex { get; }
			
			public AIArtifactType Type { get; }

			public override AIArtifactType ArtifactType => Type;

			public override string Size => _Size;

			private string _Size = "";

			internal void SetCalculatedSize(long charCount)
			{
				// 1536 characters give "1.5 KB".
				_Size = string.Format("{0:F1} KB", charCount / 1024.0);
			}

			public ArtifactNode(SavedStepNode parent, string name, int startingLineIndex, AIArtifactType type) : base(name)
			{
				Step = parent;
				StartingLineIndex = startingLineIndex;
				Type = type;
			}
		}

		/// <summary>
		/// Minimal editor backend that colors each line as one token chosen by its StyledLine type.
		/// Word extents, smart indentation, clicks and tokenization callbacks do nothing.
		/// </summary>
		internal class SessionBackend : CompletionBase, FormatterState, IEditorBackend
		{
			public List<StyledLine> CurrentLines { get; set; }

			public FormatterState Tokenizer => this;

			public IEnumerable<LineToken> TokenizeLine(TokenizationRequest request, ref TokenizerState state)
			{
				// Returns no tokens before any step is shown or for lines past the current step.
				if (CurrentLines == null || request.LineIndex >= CurrentLines.Count)
					return null;

				var l = CurrentLines[request.LineIndex];

				IColorMappable tok;
				// Unknown styles fall back to the model color.
				switch (l.Type)
				{
					case LogLevel3.Medium: tok = _ModelToken; break;
					case LogLevel3.High: tok = _ToolToken; break;
					case LogLevel3.Low: tok = _UserToken; break;
					case LogLevel3.Critical: tok = _ReasoningToken; break;
					case LogLevel3.Trace: tok = _ErrorToken; break;
					default: tok = _ModelToken; break;
				}

				// A single token covering the whole line.
				return new SingleItemList2<LineToken>(new LineToken(tok, 0, request.SourceString.Length, request.SourceString));
			}

			public void OnLineTokenized(LineTokenizedContext context)
			{
			}

			public void HandleClickWithModifiers(ClickArgs args)
			{
			}

			public TokenizationRequest CreateTokenizationRequestTemplate()
			{
				return null;
			}

			/// <summary>
			/// Carries a LogLevel3 value as the raw color-mapping key for its token.
			/// </summary>
			class SessionTokenTypeWrapper : IColorMappable
			{
				public readonly LogLevel3 Type;

				public SessionTokenTypeWrapper(LogLevel3 type)
				{
					Type = type;
				}

				public ItemFlags Flags => ItemFlags.None;

				public object RawValueForColorMapping => Type;

				public object PresenterCache { get; set; }
			}

			/// <summary>
			/// One shared token instance per style, reused for every line.
			/// </summary>
			readonly IColorMappable _UserToken = new SessionTokenTypeWrapper(LogLevel3.Low);
			readonly IColorMappable _ModelToken = new SessionTokenTypeWrapper(LogLevel3.Medium);
			readonly IColorMappable _ToolToken = new SessionTokenTypeWrapper(LogLevel3.High);
			readonly IColorMappable _ReasoningToken = new SessionTokenTypeWrapper(LogLevel3.Critical);
			readonly IColorMappable _ErrorToken = new SessionTokenTypeWrapper(LogLevel3.Trace);

			public SourceRange GetWordExtents(SourceCoordinates caretPosition, RangeOptions direction)
			{
				return SourceRange.Invalid;
			}

			public TextOrCallback<IndexedHandler> HandleSmartIndentation(SourceCoordinates caretPositionWhereLineBreakWillBeInserted, string lineBreak, CompletionRequest editingParameters)
			{
				return default(TextOrCallback<IndexedHandler>);
			}
		}

		/// <summary>
		/// Owns the node tree, the shared text buffer and the backend, and keeps them in step with
		/// the tree selection.
		/// </summary>
		public class SessionModel : ObservableBase
		{
			TextBuffer _RawDocument;
			SessionBackend _Backend;
			SavedStepNode _ShownStep;

			public string Title { get; }
			public IEnumColorManager TokenColors { get; }

			public DocumentRenderer SessionDocument { get; }

			public NodeFilterManager<SavedAISessionViewer.SavedSessionNodeBase> Tree { get; } = new NodeFilterManager<SavedSessionNodeBase>(true);

			public SessionModel(string title, SavedAISession session, IEnumColorManager tokenColors)
			{
				Title = title;
				TokenColors = tokenColors;

				// Without a session or steps the tree stays empty. The document, buffer and
				// backend stay null, and no selection handler is attached.
				if (session?.Steps == null)
					return;

				_RawDocument = new TextBuffer(null);
				SessionDocument = new DocumentRenderer(null, _RawDocument, false, null, null);
				
				_Backend = new SessionBackend();
				SessionDocument.Backend = _Backend;

				Tree.SelectionChanged += Tree_SelectionChanged;
				using (Tree.SuspendRefresh(false))
				{
					for (int i = 0; i < session.Steps.Length; i++)
					{
						Tree.Nodes.Add(new SavedStepNode(i, session.Steps[i]));
					}
				}
			}

			private void Tree_SelectionChanged(object sender, SelectionChangedArgs<SavedSessionNodeBase, SelectionInfo> e)
			{
				// Selecting an artifact resolves to its parent step.
				var stepNode = (Tree.SelectedNode as SavedStepNode) ?? (Tree.SelectedNode as ArtifactNode)?.Step;
				// Content is reloaded only when the step changes, so moving between artifacts of
				// one step only moves the caret.
				if (stepNode != null && stepNode != _ShownStep)
				{
					_ShownStep = stepNode;
					_Backend.CurrentLines = stepNode.CombinedLines;

					// Joined with '\n' so document line N is CombinedLines[N]; tokenization and
					// artifact line indexes rely on this.
					var sourceString = string.Join("\n", _Backend.CurrentLines.ArraySelect(l => l.Line));

					_RawDocument.SetContent(null, new DocumentRun[] { DocumentRun.FromText(sourceString, ContentFormat.Default) });
					SessionDocument.InvalidateLayout();
				}

				if (stepNode != null)
				{
					// The caret jumps to the artifact's first line; a step node jumps to the last
					// line.
					if (Tree.SelectedNode is ArtifactNode artifact)
						SessionDocument.CaretPosition = new SourceCoordinates(artifact.StartingLineIndex, 0);
					else if (_RawDocument.NumberOfLines > 0)
						SessionDocument.CaretPosition = new SourceCoordinates(_RawDocument.NumberOfLines - 1, 0);
				}
			}
		}

		public SessionModel Model { get; }

		public SavedAISessionViewer(SavedAISession session, string title, IEnumColorManager tokenColors)
		{
			// The model is built before InitializeComponent, so it already exists when the XAML
			// content loads.
			Model = new SessionModel(title, session, tokenColors);
			InitializeComponent();
		}

		private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double-click on the tree moves keyboard focus to the text area, where the
			// selection has already placed the caret.
			edtLog.FocusOnTextArea();
		}
	}
}
