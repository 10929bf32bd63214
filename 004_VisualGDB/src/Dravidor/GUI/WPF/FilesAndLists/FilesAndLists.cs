/*
 * Shared contracts for list and path editors. They cover row models for expandable lists, file and
 * folder browsing, path mapping and rebasing, per-element default directories, and a filterable
 * item array. Each row interface extends the two-visibility base and INotifyPropertyChanged, so
 * one row can switch between its normal and edit layouts while bindings follow its changes.
 * IFilterableLinearCollection links these lists to the filter controller from the smart text
 * editors. The two direction enums choose which way a path mapping runs.
 */
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.SmartTextEditors;
using System;
using System.Windows;
using System.ComponentModel;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        None = 0,
        SubstituteVariables = 1,
        SubstituteSysroot = 2,
        /// <summary>
        /// Equals SubstituteVariables | SubstituteSysroot, because 1 | 2 = 3, so a HasFlag test for
        /// either part succeeds.
        /// </summary>
        SubstituteSysrootAndVariables = 3,
        /// <summary>
        /// Aliases the value 1, so Default and SubstituteVariables compare equal.
        /// </summary>
        Default = SubstituteVariables
    }

    public interface IExpandableListEditorItem : INotifyPropertyChanged
    {
        Visibility NormalVisibility { get; }
        Visibility EditVisibility { get; }
    }

    public interface IExpandableListEditorKeyValueItem : IExpandableListEditorItem, INotifyPropertyChanged
    {
        string Key { get; set; }
        string Value { get; set; }
    }

    public interface IExpandableListEditorTextItem : IExpandableListEditorItem, INotifyPropertyChanged
    {
        string Text { get; set; }
    }

    public interface IExpandableListEditorTextItemWithRelPathFlag : IExpandableListEditorTextItem, IExpandableListEditorItem, INotifyPropertyChanged
    {
        bool RequestRelativePaths { get; set; }
    }

    public interface IExpandableListEditorTextWithFlagItem : IExpandableListEditorTextItem, IExpandableListEditorItem, INotifyPropertyChanged
    {
        bool Flag { get; set; }
    }

    public interface IFSAccessor
    {
        string BrowseFile(FileBrowseRequest request);
        string BrowseFolder(FolderBrowseRequest request);
    }

    public interface IFilterableLinearCollection<Ty> : IFilterController
    {
        Ty[] FilteredItems { get; }
    }

    public interface IPathTransformer
    {
        void MapPath(MapPathEventArgs args);
        void RebasePath(RebasePathEventArgs args);
    }

    public enum PathMapDirection
    {
        BrowseToTextBox,
        TextBoxToBrowse
    }

    public interface IPersistentDirectoriesManager
    {
        string TryGetDefaultDirectory(FrameworkElement element);
        void SetDefaultDirectory(FrameworkElement element, string dir);
    }

    public enum RelativePathTransformDirection
    {
        AbsoluteToRelative,
        RelativeToAbsolute
    }
}
