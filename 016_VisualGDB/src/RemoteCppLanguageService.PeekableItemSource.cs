/*
 * Supplies Peek Definition results for buffers of one content type that carry a CodeSource in
 * their property bag. The exported provider creates a PeekableItemSource for such buffers. On each
 * peek session, the source parses at the trigger point and adds one PeekItem whose single
 * relationship copies the session's relationship name. When results are requested, the item serves
 * as its own result source: it runs go-to-definition on the stored scope, bridging progress and
 * cancellation through ProgressReporter, and adds one peek result. Errors are logged, or reported
 * to the find callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using static Microsoft.VisualStudio.VSConstants;

[Export(typeof(IPeekableItemSourceProvider))]
[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB Peekable Item Source Provider")]
[SupportsStandaloneFiles(true)]
public partial class PeekableItemSourceProvider : IPeekableItemSourceProvider
{
	/// <summary>
	/// Set by composition and passed on to every source, which uses it to build peek results.
	/// </summary>
	[Import]
	internal IPeekResultFactory PeekResultFactory { get; set; }

	public IPeekableItemSource TryCreatePeekableItemSource(Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		try
		{
			if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
			{
				Diagnostics2.Log.Info("Not a CppEngine source. Skipping PeekableItemSource creation");
				return null;
			}
			// Without a CodeSource in the property bag there is no model to parse, so no source is
			// created.
			if (textBuffer.Properties.ContainsProperty(typeof(CodeSource)))
			{
				var model = textBuffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));

				if (model != null)
				{
					Diagnostics2.Log.Info($"Creating PeekableItemSoruce for {textBuffer}");
					return new PeekableItemSource(model, textBuffer, PeekResultFactory);
				}
				Diagnostics2.Log.Info($"No source associated with {textBuffer}. Cannot create a peekable item source.");
			}
			else
				Diagnostics2.Log.Info("No backend client found. Could not create the PeekableItemSource");
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to create a PeekableItemSource");
		}

		return null;
	}
}

partial class PeekableItemSource : IPeekableItemSource
{
	private CodeSource _model;
	readonly Microsoft.VisualStudio.Text.ITextBuffer _subjectBuffer;
	readonly IPeekResultFactory _PeekResultFactory;

	public PeekableItemSource(CodeSource language, Microsoft.VisualStudio.Text.ITextBuffer textBuffer, IPeekResultFactory peekResultFactory)
	{
		_model = language;
		_subjectBuffer = textBuffer;
		_PeekResultFactory = peekResultFactory;
	}

	public void AugmentPeekSession(IPeekSession session, IList<IPeekableItem> peekableItems)
	{
		try
		{
			// The trigger point is mapped into the subject buffer's current snapshot and reduced
			// to an absolute character position.
			var triggerPoint = session.GetTriggerPoint(_subjectBuffer).GetPoint(_subjectBuffer.CurrentSnapshot).Position;
			// Parsing runs synchronously on the calling thread before the item is added.
			var scope = _model.ParseAt(triggerPoint);
			// Exactly one item is added per session; if anything above throws, the list is left
			// unchanged.
			peekableItems.Add(new PeekItem(scope, session.RelationshipName, _PeekResultFactory));
		}
		catch(Exception ex)
		{
			Diagnostics2.Log.Error(ex, "AugmentPeekSession() failed");
		}
	}
	public void Dispose()
	{
	}

	private partial class PeekItem : IPeekableItem, IPeekResultSource
	{
		CodeAuthoringScope scope;
		IEnumerable<IPeekRelationship> relationships;
		readonly IPeekResultFactory PeekResultFactory;

		public PeekItem(CodeAuthoringScope scope, string relationshipName, IPeekResultFactory resultFactory)
		{
			this.scope = scope;
			PeekResultFactory = resultFactory;
			// The session's relationship name is used as both Name and DisplayName, so the item
			// matches whatever relationship the session asked for.
			Relationships = new IPeekRelationship[] { new PeekRelationship() { DisplayName = relationshipName, Name = relationshipName } };
		}

		public string DisplayName => @"Peek Result";
		public IEnumerable<IPeekRelationship> Relationships { get => relationships; set => relationships = value; }

		public IPeekResultSource GetOrCreateResultSource(string relationshipName)
		{
			// The item itself is the result source for every relationship name.
			return this;
		}

		public void FindResults(string relationshipName, IPeekResultCollection resultCollection, System.Threading.CancellationToken cancellationToken, IFindPeekResultsCallback findCallback)
		{
			try
			{
				// No view is passed and the line and column are -1; the reporter exposes
				// cancellation and forwards progress while the lookup runs.
				var def = scope.ExecuteGoTo(VSStd97CmdID.GotoDefn, null, -1, -1, new ProgressReporter(findCallback, cancellationToken));
				var range = def.Location;

				// A destination containing "://" gets the overload that takes an editor factory
				// GUID, so the peek opens in RemoteSourceFileEditorFactory rather than the default
				// editor. The same range serves as both the shown span and the identifier span,
				// and the result is not read-only.
				if (def.DestinationFile.Contains(@"://"))
				{
					resultCollection.Add(PeekResultFactory.Create(
					new PeekDisplayInfo(def), default(ImageMoniker), def.DestinationFile,
					range.InclusiveStart.Line, range.InclusiveStart.CharOffset,
					range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset,
					range.InclusiveStart.Line, range.InclusiveStart.CharOffset,
					range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset,
					false, typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory).GUID));
				}
				else
				{
					// For ordinary paths, the identifier position is set to the start of the
					// definition range.
					resultCollection.Add(PeekResultFactory.Create(new PeekDisplayInfo(def), def.DestinationFile,
					range.InclusiveStart.Line, range.InclusiveStart.CharOffset,
					range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset,
					range.InclusiveStart.Line, range.InclusiveStart.CharOffset));
				}
			}
			catch (Exception ex)
			{
				// Failures go to the callback rather than being thrown, so the peek session itself
				// reports the error.
				findCallback.ReportFailure(ex);
			}
		}

		/// <summary>
		/// A plain mutable Name and DisplayName pair.
		/// </summary>
		class PeekRelationship : IPeekRelationship
		{
			private string _name;
			public string Name
			{
				get
				{
					return _name;
				}
				set
				{
					_name = value;
				}
			}

			private string _displayName;
			public string DisplayName
			{
				get
				{
					return _displayName;
				}
				set
				{
					_displayName = value;
				}
			}
		}
		/// <summary>
		/// Title is only the file name of the destination (for example, "/src/lib/main.cpp" gives
		/// "main.cpp"), and Label is the context line. The token index and length stay 0 because
		/// the constructor does not set them.
		/// </summary>
		class PeekDisplayInfo : IPeekResultDisplayInfo2
		{
			private string _label;
			private string _title;
			private int _startIndexOfTokenInLabel;
			private int _lengthOfTokenInLabel;

			public PeekDisplayInfo(GoToOutcome def)
			{
				Title = System.IO.Path.GetFileName(def.DestinationFile);
				Label = def.ContextLine;
			}

			public string Label
			{
				get
				{
					return _label;
				}
				private set
				{
					_label = value;
				}
			}

			/// <summary>
			/// No tooltip is supplied for the label; the title behaves the same way.
			/// </summary>
			public object LabelTooltip
			{
				get
				{
					return null;
				}
			}

			public string Title
			{
				get
				{
					return _title;
				}
				private set
				{
					_title = value;
				}
			}

			public object TitleTooltip
			{
				get
				{
					return null;
				}
			}

			public int StartIndexOfTokenInLabel
			{
				get
				{
					return _startIndexOfTokenInLabel;
				}
				set
				{
					_startIndexOfTokenInLabel = value;
				}
			}

			public int LengthOfTokenInLabel
			{
				get
				{
					return _lengthOfTokenInLabel;
				}
				set
				{
					_lengthOfTokenInLabel = value;
				}
			}

			public void Dispose()
			{
			}
		}


		/// <summary>
		/// Adapts the peek find callback and its cancellation token to the GoToResult members that
		/// ExecuteGoTo uses.
		/// </summary>
		class ProgressReporter : GoToResult
		{
			IFindPeekResultsCallback _findCallback;
			readonly System.Threading.CancellationToken cancellationToken;

			public ProgressReporter(IFindPeekResultsCallback findCallback, System.Threading.CancellationToken cancellationToken)
			{
				_findCallback = findCallback;
				this.cancellationToken = cancellationToken;
			}

			public bool IsCancelled => cancellationToken.IsCancellationRequested;
			public void ReportProgress(double dfDone)
			{
				// A fraction is converted to a whole percentage by truncation: 0.456 becomes 45.
				_findCallback.ReportProgress((int)(dfDone * 100));
			}
		}
	}
}
