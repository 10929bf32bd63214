using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// A folder of loose files that a project keeps beside its targets (such as its debugger
/// visualization files). The tree shows it as an AddItemsFolderItem, which lists its items, adds
/// existing files or new ones from its templates; Changed tells the node and the project that the
/// list changed.
/// </summary>
abstract class ItemFolder : IIdentifiable, IItemOwner
{
    public readonly string Name;

    /// <summary>
    /// The folder that the items' relative paths start from.
    /// </summary>
    public readonly FolderInfo PathResolver;

    /// <summary>
    /// The icon of the item nodes.
    /// </summary>
    public Enum ItemKind;

    /// <summary>
    /// The title and file-type filter of the Add Existing Item dialog.
    /// </summary>
    public MultiFileBrowseRequest FileFilter;

    /// <summary>
    /// What the Add New Item dialog offers; each item's Tag is the FileTemplate
    /// that the new file is written from.
    /// </summary>
    public AddNewProjectItemWindow.Item[] ItemTemplates;

    public event EventHandler<FolderChangedEventArgs> Changed;

    protected ItemFolder(string name, FolderInfo pathResolver)
    {
        Name = name;
        PathResolver = pathResolver;
    }

    public abstract string UniqueID { get; }

    public abstract IEnumerable<ComponentEntry> GetItems();

    /// <summary>
    /// Adds the files (full paths) that the folder does not list yet.
    /// </summary>
    public abstract void AddFiles(string[] fullPaths);

    public abstract void RemoveItem(ComponentEntry item);

    /// <summary>
    /// Gives the item a new file name; the default result means that the folder does not list it.
    /// </summary>
    public abstract NodeResult RenameItem(ComponentEntry item, string newName);

    protected void OnChanged()
    {
        Changed?.Invoke(this, new FolderChangedEventArgs());
    }
}
