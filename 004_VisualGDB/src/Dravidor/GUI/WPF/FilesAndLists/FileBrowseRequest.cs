/*
 * Defines an open or save dialog kind and a plain struct of file browse request fields.
 */
using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public enum FileDialogType
	{
		Open,
		Save
	};

	public struct FileBrowseRequest
	{
		public string InitialDir, InitialValue, Title;
		public FileDialogType Type;
		public string Filter;
	}
}
