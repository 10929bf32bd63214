/*
 * Describes a file dialog request: starting folder, preset value, title, open or save mode, and
 * filter.
 */
using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public struct FileBrowseRequest
	{
		public string InitialDir;
		public string InitialValue;
		public string Title;
		public FileDialogType Type;
		public string Filter;
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public enum FileDialogType
	{
		Open,
		Save
	}
}
