/*
 * Supports local file and folder browsing for the portable GUI layer. FolderBrowseRequest carries
 * folder-dialog options together with an owner window handle taken from a WPF element.
 * ModelTransformerKeys holds fixed string identifiers. LocalFSAccessor puts the IFSAccessor
 * interface onto the Win32 open and save dialogs and onto OpenFolderDialogWrapper.
 */
using Microsoft.Win32;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public struct FolderBrowseRequest
	{
	    public string InitialValue;
	    public readonly string Title;
	    public IntPtr WindowHandle;
	    public bool ShowNewFolderButton;

	    /// <summary>
	    /// The owner handle comes from the control itself if it is a Window, otherwise from its
	    /// containing window. It stays zero for a null control, for a control without a window, or
	    /// for a window whose native handle does not exist yet.
	    /// </summary>
	    public FolderBrowseRequest(System.Windows.DependencyObject control, string title)
	        : this()
	    {
	        Title = title;
	        var w = control as System.Windows.Window;
	        if (w != null)
	            WindowHandle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
	        else if(control != null)
	        {
	            w = System.Windows.Window.GetWindow(control);
	            if (w != null)
	                WindowHandle = new System.Windows.Interop.WindowInteropHelper(w).Handle;
	        }
	    }
	}

    public static class ModelTransformerKeys
    {
        public static string DefaultFSAccessor { get; } = "com.dravidor.fsaccessor.default";
        public static string DefaultPathTransformer { get; } = "com.dravidor.pathtransformer.default";
        public static string PersistentDirectoriesManager { get; } = "com.dravidor.persistdirs.default";
        public static string DefaultCompletionProvider { get; } = "com.dravidor.completionprovider.default";
    }

	public class LocalFSAccessor : IFSAccessor
	{
	    /// <summary>
	    /// A shared instance; the class keeps no state of its own.
	    /// </summary>
	    public static LocalFSAccessor Instance = new LocalFSAccessor();
		public string BrowseFile(Portable.Services.FileBrowseRequest request)
		{
			if (request.Type == Portable.Services.FileDialogType.Open)
			{
				OpenFileDialog dlg = new OpenFileDialog() { Title = request.Title, Filter = request.Filter, InitialDirectory = request.InitialDir, FileName = request.InitialValue };
				// For open dialogs, a non-empty InitialValue is split into directory and file
				// name, and these replace InitialDir. For example, "C:\data\a.txt" gives "C:\data"
				// and "a.txt". If the path cannot be parsed, the values from the initializer are
				// kept.
				if (!string.IsNullOrEmpty(request.InitialValue))
				{
					try
					{
						dlg.InitialDirectory = System.IO.Path.GetDirectoryName(request.InitialValue);
						dlg.FileName = System.IO.Path.GetFileName(request.InitialValue);
					}
					catch
					{
					}
				}
				if (dlg.ShowDialog() == true)
					return dlg.FileName;
				else
					return null;
			}
			else
			{
				// Save dialogs use InitialDir and InitialValue exactly as given, without splitting
				// the path.
				SaveFileDialog dlg = new SaveFileDialog() { Title = request.Title, Filter = request.Filter, InitialDirectory = request.InitialDir, FileName = request.InitialValue };
				if (dlg.ShowDialog() == true)
					return dlg.FileName;
				else
					return null;
			}
		}

		public string BrowseFolder(FolderBrowseRequest request)
		{
			// A relative InitialValue is resolved against the current directory. If it is invalid
			// or null, initialFolder stays null and null is passed to the wrapper.
			string initialFolder = null;
			try
			{
				if (request.InitialValue != null)
						initialFolder = System.IO.Path.GetFullPath(request.InitialValue);
			}
			catch
			{
			}

			return OpenFolderDialogWrapper.BrowseForFolder(request.WindowHandle, request.Title, initialFolder);
		}
	}
}
