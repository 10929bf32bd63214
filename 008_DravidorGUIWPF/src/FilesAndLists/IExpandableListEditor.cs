/*
 * Declares item shapes for an expandable list editor: text, text with a flag, key-value and
 * relative-path variants. All of them share change notification and separate normal and edit
 * visibilities, and a file system accessor is declared alongside them.
 */
using System.Windows;
using System.ComponentModel;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public interface IExpandableListEditorItem : INotifyPropertyChanged
	{
		Visibility NormalVisibility { get; }
		Visibility EditVisibility { get; }
	}

	public interface IExpandableListEditorTextItem : IExpandableListEditorItem
	{
		string Text { get; set; }
	}

	public interface IExpandableListEditorTextWithFlagItem : IExpandableListEditorTextItem
	{
		bool Flag { get; set; }
	}

	public interface IExpandableListEditorKeyValueItem : IExpandableListEditorItem
	{
		string Key { get; set; }
		string Value { get; set; }
	}

	public interface IExpandableListEditorTextItemWithRelPathFlag : IExpandableListEditorTextItem
	{
		bool RequestRelativePaths { get; set; }
	}

	/// <summary>
	/// Each method takes a browse request for a file or a folder and returns the chosen path as a
	/// string.
	/// </summary>
	public interface IFSAccessor
	{
		string BrowseFile(Portable.Services.FileBrowseRequest request);
		string BrowseFolder(FolderBrowseRequest request);
	}
}
