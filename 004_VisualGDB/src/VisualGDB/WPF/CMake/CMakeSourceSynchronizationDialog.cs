using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

namespace VisualGDB.WPF.CMake
{
	/// <summary>
	/// Brings a CMake target's source list in line with the files of its source directory
	/// (CMakeEditManager.Detach): each listed source and each source or header file found in the
	/// directory is shown with a check box, ticked where the list names it; on OK the entries that
	/// were unticked leave the list and the files that were ticked are added to it.
	/// </summary>
	public class CMakeSourceSynchronizationDialog : UserControl
	{
		CMakeSourceSynchronizationDialog(ModelImpl model)
		{
			var list = new ListBox { MinHeight = 300, MinWidth = 500 };
			foreach (var entry in model.Entries)
			{
				var box = new CheckBox { Content = entry.Path + (entry.ExistsOnDisk ? "" : " (missing)"), IsChecked = entry.IsSelected };
				box.Checked += (s, e) => entry.IsSelected = true;
				box.Unchecked += (s, e) => entry.IsSelected = false;
				list.Items.Add(box);
			}
			Content = list;
		}

		public class Entry
		{
			public string Path;
			public VariableModel.INamed Token;
			public bool ExistsOnDisk;
			public bool IsSelected;
		}

		public class ModelImpl : IModalViewModelWithResult<bool>
		{
			readonly VariableModel.IRegistry _Sources;

			public readonly List<Entry> Entries = new List<Entry>();

			public ModelImpl(VariableModel.IRegistry sources, string sourceDirectory)
			{
				_Sources = sources;
				var listed = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				foreach (var token in sources.Entries)
				{
					string path = token.Label2;
					if (string.IsNullOrEmpty(path))
						continue;
					listed.Add(path.Replace('\\', '/'));
					string fullPath = sourceDirectory == null ? path : System.IO.Path.Combine(sourceDirectory, path);
					Entries.Add(new Entry { Path = path, Token = token, ExistsOnDisk = File.Exists(fullPath), IsSelected = true });
				}

				if (sourceDirectory == null || !Directory.Exists(sourceDirectory))
					return;

				string root = System.IO.Path.GetFullPath(sourceDirectory).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
				AddFiles(root, root, listed);
			}

			/// <summary>
			/// The source and header files of the directory and its subdirectories that the list
			/// does not name; a CMake build directory (one with a CMakeCache.txt) is left out.
			/// </summary>
			void AddFiles(string root, string directory, HashSet<string> listed)
			{
				if (directory != root && File.Exists(System.IO.Path.Combine(directory, "CMakeCache.txt")))
					return;
				foreach (var file in Directory.GetFiles(directory).OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase))
				{
					if (!CMakeProjectModel.IsSourceFile(file) && !CMakeProjectModel.IsHeaderFile(file))
						continue;
					string relativePath = file.Substring(root.Length).Replace('\\', '/');
					if (!listed.Contains(relativePath))
						Entries.Add(new Entry { Path = relativePath, ExistsOnDisk = true });
				}
				foreach (var subdirectory in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.InvariantCultureIgnoreCase))
					AddFiles(root, subdirectory, listed);
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				window.Title = "Synchronize Target Sources";
				return new CMakeSourceSynchronizationDialog(this);
			}

			public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return false;

				foreach (var entry in Entries)
				{
					// Setting the name to null removes the entry from the list.
					if (entry.Token != null && !entry.IsSelected)
						entry.Token.Label2 = null;
					else if (entry.Token == null && entry.IsSelected)
						_Sources.Find(null, InsertPosition.After, entry.Path);
				}
				return true;
			}
		}
	}
}
