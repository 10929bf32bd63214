/*
 * Shows a debug session summary, in which the nested ModelImpl picks one named log from the
 * session and renders it as plain text in a DocumentRenderer bound to a private TextBuffer.
 */
using ZalmeZa.Documents;
using ZalmeZa.Debugging.FallbackDocuments;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Abstractions;
using MeldeTia;

namespace GardaTec.Debugging.FallbackDocuments
{
	public partial class DebugSessionSummaryPresenter : UserControl
	{
		public DebugSessionSummaryPresenter(ModelImpl model)
		{
			this.Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
		public class ModelImpl : PromptViewModelBase, IDisposable
		{
			public ModelImpl(ServiceContainer node, DebugSessionModel2 innerModel) : base(node)
			{
				// The _InnerDocument field initializer has already run at this point, so the
				// renderer receives the live buffer that UpdateDocument later fills.
				Document = new DocumentRenderer(this, _InnerDocument, false, null, null);
				InnerModel = innerModel;
				// A non-null first log goes through the SelectedLog setter, which refreshes the
				// document; a null one equals the field's initial null, so the setter returns
				// early and the refresh has to be called here.
				this.SelectedLog = innerModel?.NamedLogs?.FirstOrDefault();
				if (this.SelectedLog == null)
					UpdateDocument();
			}

			public DebugSessionModel2 InnerModel { get; }
			TextBuffer _InnerDocument = new TextBuffer(null);
			public DocumentRenderer Document { get; }

			SimpleNamedLog _SelectedLog;
			public SimpleNamedLog SelectedLog
			{
				get { return _SelectedLog; }
				set
				{
					if (_SelectedLog == value)
						return;
					_SelectedLog = value;
					OnPropertyChanged("SelectedLog");
					UpdateDocument();
				}
			}

			void UpdateDocument()
			{
				// The summary document is shown only when nothing is selected and the session has
				// no named logs; if logs exist but none is selected, the placeholder text stays.
				var content = "No log selected";
				if (SelectedLog != null)
				{
					var lines = SelectedLog.ToArray();
					content = lines.Length == 0 ? "(Empty log)" : string.Join(Environment.NewLine, lines);
				}
				else if (InnerModel?.SummaryDocument != null)
				{
					if (InnerModel.NamedLogs == null || InnerModel.NamedLogs.Length == 0)
						content = InnerModel.SummaryDocument.ToString();
				}
				// The buffer is replaced with a single plain-text run each time, instead of being
				// appended to.
				this._InnerDocument.SetContent(null, new DocumentRun[] { DocumentRun.FromText(content, ContentFormat.NormalText) });
			}

			public object CreateControl()
			{
				return new DebugSessionSummaryPresenter(this);
			}

			public override void Dispose()
			{
				base.Dispose();
			}
		}
	}
}
