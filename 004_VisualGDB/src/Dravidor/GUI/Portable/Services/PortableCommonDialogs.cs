using System;
using System.IO;
using System.Linq;
using Dravidor.GUI.Portable.Legacy;
using Microsoft.Win32;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// File and folder selection dialogs of a GUI service. Each returns null when the user
	/// cancels.
	/// </summary>
	public class PortableCommonDialogs
	{
		private readonly PortableGUIService _Service;

		public PortableCommonDialogs(PortableGUIService service)
		{
			_Service = service;
		}

		static void ApplyInitialDirectory(FileDialog dlg, string initialDir, string initialValue)
		{
			if (!string.IsNullOrEmpty(initialValue))
			{
				dlg.FileName = Path.GetFileName(initialValue);
				if (string.IsNullOrEmpty(initialDir))
					initialDir = Path.GetDirectoryName(initialValue);
			}
			if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
				dlg.InitialDirectory = initialDir;
		}

		public string ShowFileDialog(FileBrowseRequest request)
		{
			FileDialog dlg = request.Type == FileDialogType.Save ? new SaveFileDialog() : new OpenFileDialog();
			if (request.Title != null)
				dlg.Title = request.Title;
			if (request.Filter != null)
				dlg.Filter = request.Filter;
			ApplyInitialDirectory(dlg, request.InitialDir, request.InitialValue);
			return _Service.Invoker.Invoke(() => dlg.ShowDialog() == true ? dlg.FileName : null);
		}

		public string[] ShowMultiFileDialog(MultiFileBrowseRequest request)
		{
			var dlg = new OpenFileDialog { Multiselect = true };
			if (request.Title != null)
				dlg.Title = request.Title;
			if (request.Filter != null)
				dlg.Filter = request.Filter;
			ApplyInitialDirectory(dlg, request.InitialDir, null);
			return _Service.Invoker.Invoke(() => dlg.ShowDialog() == true ? dlg.FileNames : null);
		}

		/// <summary>
		/// Asks for one line of text (label is shown before the box); null when the user cancels.
		/// The validation callback sees the text on OK and keeps the dialog open by throwing.
		/// </summary>
		public string AskForString(string title, string prompt, string defaultValue, string label = null, Action<string> validationCallback = null)
		{
			return _Service.Invoker.Invoke(() => _Service.ShowModelBasedWindow(new Dialogs.Common.StringInputDialog.ModelImpl(title, prompt, label, defaultValue, validationCallback)));
		}

		/// <summary>
		/// Lets the user pick a folder, starting at <paramref name="initialPath"/> when it exists.
		/// </summary>
		public string ShowOpenFolderDialog(string title, string initialPath)
		{
			return _Service.Invoker.Invoke(() =>
			{
				using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
				{
					if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
						dlg.SelectedPath = initialPath;
					return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
				}
			});
		}

		/// <summary>
		/// Runs the action in the background through the action runner, which shows the task's
		/// stages while it runs; the result holds the action's value or the error it ended with.
		/// The delay (milliseconds before the progress window appears) is left to the runner.
		/// </summary>
		public OperationResult2<T> RunItemizedBackgroundTask<T>(ItemsBuilder task, Func<ProgressContext, T> action, int delay)
		{
			try
			{
				T result = AppHost.ActionRunner.RunItemized<T>(reporter => action(new ProgressContext(reporter, task.Items)), task.Title, default(ErrorHandler), task.Items.Select(i => i.Title).ToArray());
				return new OperationResult2<T>(result, null);
			}
			catch (OperationCanceledException ex)
			{
				return new OperationResult2<T>(default(T), ex, true);
			}
			catch (Exception ex)
			{
				return new OperationResult2<T>(default(T), ex);
			}
		}
	}
}
