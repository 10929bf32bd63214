/*
 * Shows a StepComment as a rendered document. The Comment styled property is passed to ModelImpl
 * only once the control is loaded, and ModelImpl merges the comment's AI reply texts into one
 * combined comment, exposed as Document. A ReportLinkElementSource on the editor raises
 * ReferenceClicked through its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GardaTec.Editor;
using ZalmeZa.Debugging.Tracing.Annotations;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	public partial class StructuredTraceCommentViewer : UserControl
	{
		public event EventHandler<ReferenceClickedEventArgs> ReferenceClicked;

		public static readonly StyledProperty<StepComment> CommentProperty = PortablePropertyFactory<StepComment>.Register<StructuredTraceCommentViewer>(nameof(Comment), null);
		public StepComment Comment
		{
			get => CommentProperty.GetValue(this);
			set => CommentProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<IEnumColorManager> TokenColorsProperty = PortablePropertyFactory<IEnumColorManager>.Register<StructuredTraceCommentViewer>(nameof(TokenColors), null);
		public IEnumColorManager TokenColors
		{
			get => TokenColorsProperty.GetValue(this);
			set => TokenColorsProperty.SetValue(this, value);
		}

		public ModelImpl Model { get; } = new ModelImpl();

		public StructuredTraceCommentViewer()
		{
			InitializeComponent();
			// The callback raises ReferenceClicked with this viewer as sender, not the editor.
			edtReport.AddCustomElementSource(new ReportLinkElementSource(r => ReferenceClicked?.Invoke(this, r)));
			Loaded += StructuredTraceCommentViewer_Loaded;
		}

		private void StructuredTraceCommentViewer_Loaded(object sender, RoutedEventArgs e)
		{
			// Picks up a Comment that was set before loading, because OnPropertyChanged ignores
			// Comment changes until IsLoaded is true.
			Model.Comment = Comment;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (CommentProperty.MatchesProperty(e.Property) && IsLoaded)
			{
				Model.Comment = Comment;
			}
		}

		public class ModelImpl : ObservableBase
		{
			Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer _Document;

			public Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer Document
			{
				get => _Document;
				private set
				{
					_Document = value;
					OnPropertyChanged(nameof(Document));
				}
			}

			StepComment _Comment;

			public StepComment Comment
			{
				get => _Comment;
				set
				{
					// There is no equality check: every assignment, even of the same comment,
					// raises the notification and rebuilds Document.
					_Comment = value;
					OnPropertyChanged(nameof(Comment));
					RebuildDocument();
				}
			}

			void RebuildDocument()
			{
				List<AIReplyDocument> validSummaries = new List<AIReplyDocument>();
				// A null Comment yields no steps and no summaries; steps with a null or empty
				// RawAIReply are skipped.
				foreach (var step in Comment?.Steps ?? new AIControlStepSummary[0])
				{
					if (!string.IsNullOrEmpty(step.RawAIReply))
					{
						AIReplyDocument item;
						try
						{
							// If the constructor throws any exception for a reply, CompatTransform
							// converts it instead, so the step still contributes an item.
							item = new AIReplyDocument(step.RawAIReply);
						}
						catch
						{
							item = AIReplyDocument.CompatTransform(step.RawAIReply);
						}
						validSummaries.Add(item);
					}
				}
				var cm = AIReplyDocument.Combine(validSummaries, Comment?.IssueReferences);

				// A new renderer is built on each rebuild, but it wraps the same _InnerDocument
				// and _DynamicTagProvider; the buffer's content is replaced in place.
				var document = new DocumentRenderer(null, _InnerDocument, false, null, null) { Backend = _DynamicTagProvider };
				document.UpdateParsingProvider(_DynamicTagProvider);
				_DynamicTagProvider.RegisterComment(cm);
				_InnerDocument.SetContent(null, new DocumentRun[] { DocumentRun.FromText(string.Join("\n", cm.Elements.ArraySelect(l => l.Text)), ContentFormat.Comment) });
				// Assigned last, so listeners of Document get the renderer only after the tag
				// provider has the combined comment and the buffer holds its text.
				Document = document;
			}

			readonly TextBuffer _InnerDocument = new TextBuffer(null);
			AIReplyDocument.AIReplyTagProvider _DynamicTagProvider = new AIReplyDocument.AIReplyTagProvider();
		}
	}

}
