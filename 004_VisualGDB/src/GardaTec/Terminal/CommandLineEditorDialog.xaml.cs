/*
 * Lets the user edit a command line one argument per line and joins the result back into a single
 * string. The constructor splits the command line with KeyValueSplitter.SplitArguments, puts one
 * argument per line in a TextBuffer and wraps it in a DocumentRenderer.
 * ConfigureWindowAndCreateControl creates the dialog control bound to the model. When a button is
 * pressed, CompleteOrThrow reads the edited lines back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

namespace GardaTec.Terminal
{
	public partial class CommandLineEditorDialog : UserControl
	{
		private readonly PortableGUIService _Service;

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<string>
		{
			public DocumentRenderer CommandLineDocument { get; }
			private TextBuffer _InnerDocument;

			public ModelImpl(ILineProvider owner, string commandLine)
			{
				List<string> args = KeyValueSplitter.SplitArguments(commandLine);
				// Joining with "\n" gives each argument its own line, so an argument list of "-a",
				// "-b x" becomes a two-line document.
				_InnerDocument = new TextBuffer(string.Join("\n", args.ToArray()));
				CommandLineDocument = new DocumentRenderer(owner, _InnerDocument, false, null, null);
			}

			public string CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				// Any button other than OK yields null instead of the edited text.
				if (args.CommonButton != CommonBarButton.OK)
					return null;

				var lines = CommandLineDocument.MergedDocument.GetAllContent(false);
				// The edited lines are joined with single spaces into one command line, with no
				// further processing here.
				return string.Join(" ", lines);
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new CommandLineEditorDialog(service, this);
			}
		}

		private CommandLineEditorDialog(PortableGUIService service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		public ModelImpl Model { get; }
	}
}
