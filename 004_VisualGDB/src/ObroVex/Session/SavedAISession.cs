using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ObroVex.Interfaces;
using ObroVex.Templates;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

namespace ObroVex.Session
{
	/// <summary>
	/// The steps of an AI session as they are saved to a file and loaded again (to replay the
	/// session or to show it in the saved-session viewer).
	/// </summary>
	public class SavedAISession
	{
		public LinearAIEditingStep[] Steps;
		public SavedAISessionKind Kind;
		/// <summary>
		/// What the session's model runs cost, added up.
		/// </summary>
		public double TotalCost;

		/// <summary>
		/// A copy whose file paths went through the translator (to save a session relative to a
		/// folder, for example); the messages are shared with this session.
		/// </summary>
		public SavedAISession WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
		{
			return new SavedAISession { Steps = Steps?.Select(s => s.WithPathTransformation(translator)).ToArray(), Kind = Kind, TotalCost = TotalCost };
		}

		/// <summary>
		/// One request to the AI model and what came of it: the messages it added to the chat,
		/// the files it included and changed, and how its reply was processed.
		/// </summary>
		public class LinearAIEditingStep
		{
			public ScopedAIEditingRequest OriginalRequest;
			public EditedFile[] EditedFiles;
			public EditedFile[] ActuallyChangedFiles;
			public ChatMessageBase[] AddedMessages;
			public string WarningMessage;
			public PostprocessingResults PostprocessingResult;
			public int ToolCallCount;
			public bool IsAutoStarted;
			public bool AutoStartNextStep;
			public AISessionTimelineType Timeline;
			public PulledScopeSummary PulledScopes;
			/// <summary>
			/// The figures of the step's model runs.
			/// </summary>
			public ModelRunSummary Summary;
			/// <summary>
			/// The generation of the debugger state that the step's prompt included (0: none).
			/// </summary>
			public int DebuggerStateGeneration;
			/// <summary>
			/// The errors that the step was asked about and that its reply did not rewrite
			/// (ErrorSetContext.Messages); null when the step had none.
			/// </summary>
			public ActionableReference[] AttachedErrors;

			public bool HadToolCalls => ToolCallCount > 0;

			/// <summary>
			/// Forgets the undo states that the step's files were saved at (the step was reverted;
			/// applying it again saves new ones).
			/// </summary>
			public void ClearFileLevelCheckpoints()
			{
				foreach (var f in EditedFiles ?? new EditedFile[0])
					f.StartingState.UndoState = null;
			}

			public LinearAIEditingStep()
			{
			}

			/// <summary>
			/// A finished step; the files that it changed are those it has edits for.
			/// </summary>
			public LinearAIEditingStep(ScopedAIEditingRequest originalRequest, IEnumerable<EditedFile> editedFiles, ModelRunSummary summary, IEnumerable<ChatMessageBase> addedMessages, string warningMessage,
				PostprocessingResults postprocessingResult, PulledScopeSummary pulledScopes, int toolCallCount, bool isAutoStarted, bool autoStartNextStep, AISessionTimelineType timeline)
			{
				OriginalRequest = originalRequest;
				EditedFiles = editedFiles?.ToArray() ?? new EditedFile[0];
				ActuallyChangedFiles = EditedFiles.Where(f => f.SuggestedEdits != null && f.SuggestedEdits.Length > 0).ToArray();
				Summary = summary;
				AddedMessages = addedMessages?.ToArray() ?? new ChatMessageBase[0];
				WarningMessage = warningMessage;
				PostprocessingResult = postprocessingResult;
				PulledScopes = pulledScopes;
				ToolCallCount = toolCallCount;
				IsAutoStarted = isAutoStarted;
				AutoStartNextStep = autoStartNextStep;
				Timeline = timeline;
			}

			public LinearAIEditingStep WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
			{
				var copy = (LinearAIEditingStep)MemberwiseClone();
				copy.OriginalRequest = OriginalRequest?.WithPathTransformation(translator);
				copy.EditedFiles = EditedFiles?.Select(f => f.WithPathTransformation(translator)).ToArray();
				copy.ActuallyChangedFiles = ActuallyChangedFiles?.Select(f => f.WithPathTransformation(translator)).ToArray();
				return copy;
			}
		}

		/// <summary>
		/// A file that a step included for editing; IsNewFile is set for a file the AI model
		/// created.
		/// </summary>
		public class EditedFile
		{
			public DocumentPath FullPath;
			public bool IsWritable;
			public bool IsNewFile;
			/// <summary>
			/// The edits that the step proposes for the file.
			/// </summary>
			public CoarseTextEdit[] SuggestedEdits;
			/// <summary>
			/// The file as it was before the step's edits were applied (reverting the step goes
			/// back to it).
			/// </summary>
			public StructurallyEditableDocumentCheckpoint StartingState;

			public EditedFile()
			{
			}

			public EditedFile(DocumentPath fullPath, bool isWritable)
			{
				FullPath = fullPath;
				IsWritable = isWritable;
			}

			public EditedFile WithPathTransformation(Func<DocumentPath, DocumentPath> translator)
			{
				var copy = (EditedFile)MemberwiseClone();
				copy.FullPath = translator(FullPath);
				return copy;
			}
		}

		/// <summary>
		/// How the reply of a step was processed: kept as a plain reply, read as a report, as a
		/// request to start editing, as edits to the files, or as one of the results that change
		/// no file (expanded instructions, pulled context, IDE control).
		/// </summary>
		[XmlInclude(typeof(RawReply)), XmlInclude(typeof(StructuredReport)), XmlInclude(typeof(EditRequest)), XmlInclude(typeof(RegularEdit)),
		 XmlInclude(typeof(ExpandedInstructions)), XmlInclude(typeof(PulledContext)), XmlInclude(typeof(PulledContextWithPlan)), XmlInclude(typeof(IDEControlSummary))]
		public abstract class PostprocessingResults
		{
			/// <summary>
			/// The category of the result as a flag, so that steps can be counted by categories
			/// (AIEditSession.CountStepsWithFlags): Primary for edits to the files, Secondary for a
			/// request to start editing, Tertiary for a chat reply or report, Quaternary for pulled
			/// context, Quinary for the other results that change no file.
			/// </summary>
			public ProcessingOptions Classify()
			{
				switch (this)
				{
					case RegularEdit _:
						return ProcessingOptions.Primary;
					case EditRequest _:
						return ProcessingOptions.Secondary;
					case RawReply _:
					case StructuredReport _:
						return ProcessingOptions.Tertiary;
					case PulledContext _:
						return ProcessingOptions.Quaternary;
					default:
						return ProcessingOptions.Quinary;
				}
			}

			public class RawReply : PostprocessingResults
			{
			}

			public class StructuredReport : PostprocessingResults
			{
			}

			public class EditRequest : PostprocessingResults
			{
				public string[] Lines;
			}

			public class RegularEdit : PostprocessingResults
			{
				/// <summary>
				/// The scopes that the merge of the reply added to the session.
				/// </summary>
				public PersistentScope[] PersistentScopesCreatedByAI;
				/// <summary>
				/// The edits of the reply that could not be merged, sent back to the model.
				/// </summary>
				public RejectedEdit[] RejectedEdits;
			}

			public abstract class NonEditingStepResults : PostprocessingResults
			{
			}

			/// <summary>
			/// Alternative instructions that the AI model proposed, the most likely one first.
			/// </summary>
			public class ExpandedInstructions : NonEditingStepResults
			{
				public Option[] Options;

				public class Option
				{
					public int Order;
					public string Title;
					public string Instructions;
				}
			}

			public class PulledContext : NonEditingStepResults
			{
				public string ExpandedInstructionsText;
			}

			public class PulledContextWithPlan : PulledContext
			{
			}

			public class IDEControlSummary : NonEditingStepResults
			{
				public string ExtraToolSummary;
				public ModalResponseToUser ModalResponse;
				public BatchJobResult[] BatchJobResults;

				/// <summary>
				/// What one batch debug request that the model made came to.
				/// </summary>
				public class BatchJobResult
				{
					public string JobID;
					public string Summary;
				}

				/// <summary>
				/// What the session shows the user when it stops for them instead of continuing.
				/// </summary>
				[XmlInclude(typeof(Basic))]
				public abstract class ModalResponseToUser
				{
					public class Basic : ModalResponseToUser
					{
						public string Text;
						public MeldeTia.StatusReportType Type;

						public StatusReport ToStatusMessage() => new StatusReport(Type, Text);
					}
				}
			}
		}
	}
}
