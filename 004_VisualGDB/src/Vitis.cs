/*
 * Builds the tree-view nodes for a parsed Vitis workspace. BackendItemFactory maps each parsed
 * item to a view node by testing its type. WorkspaceTargetBase hands a new factory to the tree
 * base, and BackendItemBase links the startup-target flag and the check state of each item to the
 * backend's target manager. CreateFolderItem turns a folder snapshot into a sorted, recursive tree
 * of folder and file nodes.
 */
using System;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

internal class BackendItemFactory
{
	/// <summary>
	/// Type tests run from top to bottom, so the first match decides the node type; an item that
	/// matches none of them yields null.
	/// </summary>
	public ViewNode CreateWrapper(BackendContext b, ChildNode a)
	{
		if (a is ParsedVitisWorkspace w)
			return new WorkspaceNode(b, w);

		if (a is ParsedVitisWorkspace.ParsedPlatform p)
			return new PlatformNode(b, p);

		if (a is ParsedVitisWorkspace.DomainGroup d)
			return new CpuNode(b, d);

		if (a is ParsedVitisWorkspace.Domain d2)
			return new DomainNode(b, d2);

		if (a is ParsedVitisWorkspace.BSPLibrary lib)
			return new BspLibraryNode(b, lib);

		if (a is ParsedVitisWorkspace.ParsedApp a2)
			return new AppNode(b, a2);

		if (a is ParsedVitisWorkspace.SpecialApp sa)
			return new SpecialAppNode(b, sa);

		// Folder, target and snapshot nodes also receive this factory.
		if (a is FolderItem f)
			return new AppSourcesFolder(b, this, f);

		if (a is BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode t)
			return new AppFileNode(b, t, this);

		if (a is SnapshotNode s)
			return new FileSetNode(b, s, this);

		if (a is AppGroup g)
			return new SystemProjectNode(b, g);

		if (a is ExternalAppNode e)
			return new GenericNode(b, e);

		return null;
	}
}

internal abstract class WorkspaceTargetBase : BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>
{
	/// <summary>
	/// Each instance gets its own new factory.
	/// </summary>
	protected WorkspaceTargetBase(BackendContext backend, bool supportsAsteriskMarker = true) : base(backend, new BackendItemFactory(), supportsAsteriskMarker)
	{
	}
}

internal abstract class BackendItemBase<BackendItemType> : BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, BackendItemType>, ITargetNode where BackendItemType : class, ChildNode
{
	protected BackendItemBase(BackendContext backend, BackendItemType item, bool supportsAsteriskMarker = true) : base(backend, item, supportsAsteriskMarker)
	{
	}

	/// <summary>
	/// Only MarkTargetAsStartup is answered from the target manager; every other flag goes to the
	/// base class.
	/// </summary>
	protected override bool? QueryFlag(object clf)
	{
		if (clf is OptionKind a)
		{
			if (a == OptionKind.MarkTargetAsStartup)
				return Backend.TargetManager.IsStartupTarget(Item);
		}

		return base.QueryFlag(clf);
	}

	/// <summary>
	/// Setting MarkTargetAsStartup makes this item the startup target and does not call the base;
	/// other flags go to the base.
	/// </summary>
	protected override void SetFlag(ChangeContext owner, object clf)
	{
		if (clf is OptionKind a)
		{
			if (a == OptionKind.MarkTargetAsStartup)
			{
				Backend.TargetManager.SetStartupTarget(Item);
				return;
			}
		}

		base.SetFlag(owner, clf);
	}

	/// <summary>
	/// Included items are Checked and all others Unchecked; no third state is returned.
	/// </summary>
	public virtual CheckStatus CheckState
	{
		get
		{
			if (!Backend.TargetManager.IsIncluded(Item))
				return CheckStatus.Unchecked;

			return CheckStatus.Checked;
		}
	}

	public string Hint { get { return null; } }

	public bool IsExpandable { get { return false; } }

	/// <summary>
	/// Inclusion is toggled whatever the value of a, so the resulting state depends on the current
	/// one.
	/// </summary>
	public virtual void SetChecked(bool a)
	{
		Backend.TargetManager.ToggleIncluded(Item);
	}

	/// <summary>
	/// Renaming from the tree always throws NotSupportedException.
	/// </summary>
	public void SetName(string a)
	{
		throw new NotSupportedException();
	}

	public virtual void OnRenamed(string a)
	{
	}

	/// <summary>
	/// Returns null for a null snapshot; otherwise returns a FolderItem with subfolders first, then
	/// files.
	/// </summary>
	protected static ChildNode CreateFolderItem(global::TargetNode target, ItemOwner owner, ParsedVitisWorkspace.FolderSnapshot s, ContentFilter filter, ImageCatalog.ImageIndex bi, string edst = null)
	{
		if (s == null)
			return null;

		// The first call creates a case-insensitive owner rooted at the snapshot path, and
		// recursive calls share it.
		if (owner == null)
			owner = new ItemOwner(s.FullPath, PathComparison.CaseInsensitive);

		var sb = owner.GetItem(s.FullPath);

		// Both lists are sorted on lower-cased names, so files "b.c" and "A.h" come out as "A.h",
		// "b.c".
		var children = System.Linq.Enumerable.Concat<ChildNode>(
			System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(s.Subfolders, a => a.FullPath.ToLower()), a => CreateFolderItem(target, owner, a, filter, bi)),
			System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(s.Files, a => a.ToLower()), a => new BackendTreeBase<BackendContext, ImageCatalog.ImageIndex, ParsedVitisWorkspace.ParsedTarget>.TargetNode(sb.GetChild(a), target, ItemPolicy.Default) { IconIndex = (int)bi }));

		var ret = new FolderItem(sb, System.Linq.Enumerable.ToArray(children), target) { Filter = filter, Description = edst };

		// The folder image comes from a FileGroupSource filter when it gives one, and falls back
		// to the generic file image otherwise.
		ret.DisplayImageIndex = (filter as FileGroupSource)?.FolderImage ?? ImageCatalog.ImageIndex.File_Generic;
		return ret;
	}
}
