/*
 * Shows a directory on disk as a tree node whose children are its subdirectories and files, each
 * optionally passed through a filter predicate. The constructor stores the descriptor, picks icons
 * and the project-relative path, then calls Populate. Populate rescans the disk and passes the new
 * child list to UpdateChildren.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using BSPEngine;

internal class FolderNode : SourceNodeBase
{
	private readonly FolderDescriptor _Data;

	public FolderNode(CMakeProject project, FolderDescriptor data)
		: base(project, true)
	{
		_Data = data;

		// An explicit descriptor icon sets only the child icon. The open-folder icon is assigned
		// only in the default branch.
		if (data.Icon.HasValue)
			_DefaultChildIcon = data.Icon.Value;
		else
		{
			_DefaultChildIcon = IconSet.ImageIndex.Folder_Normal_Closed;
			_DefaultChildIconOpen = IconSet.ImageIndex.Folder_Normal_Open;
		}

		_ProjectRelativePath = project.GetRelativePath(data.Path);
		Tag = data.Tag;
		Populate(_Data);
	}

	public override bool Populate(object descriptor)
	{
		// Only a descriptor for this node's own path triggers a rescan. A null or different
		// descriptor returns false and leaves the children untouched.
		if ((descriptor as FolderDescriptor)?.Path != _Data.Path)
			return false;

		List<TreeItemBase> items = new List<TreeItemBase>();

		// Each enumeration has its own empty catch, so a failure listing subdirectories still lets
		// the files be listed, and the reverse.
		try
		{
			foreach (string dir in Directory.GetDirectories(_Data.Path))
				if (_Data.Filter == null || _Data.Filter(new EntryInfo { IsFolder = true, Name = Path.GetFileName(dir) }))
					items.Add(new FolderDescriptor { Path = dir, Filter = _Data.Filter });
		}
		catch
		{ }

		try
		{
			PathResolver afn = new PathResolver(_Data.Path, ItemPatternSet.Default);

			foreach (string file in Directory.GetFiles(afn.AbsolutePath))
				if (_Data.Filter == null || _Data.Filter(new EntryInfo { IsFolder = false, Name = Path.GetFileName(file) }))
					items.Add(new ProjectItems<CMakeProject, IconSet.ImageIndex, CMakeModel.BuildTarget>.FileItem(afn.CloneWithDifferentPath(file), null)
					{
						IconIndex = IconSet.ImageIndex.File,
					});
		}
		catch
		{ }

		UpdateChildren(items);

		return true;
	}

	public override PropertyGridContainer CreatePropertiesPage()
	{
		return new ObjectPropertyGridContainer(new BrowseObject(this), Project, "Folder Properties");
	}

	public class BrowseObject
	{
		private readonly FolderNode _Item;

		public BrowseObject(FolderNode sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Path
		{
			get
			{
				return _Item._Data.Path;
			}
		}
	}

	public class FolderDescriptor : TreeItemBase
	{
		public string Path;
		public IconSet.ImageIndex? Icon;
		public Predicate<EntryInfo> Filter;

		public string UniqueID { get { return Path; } }
	}

	public class EntryInfo
	{
		public bool IsFolder;
		public string Name;
	}
}
