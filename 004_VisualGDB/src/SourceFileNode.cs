/*
 * Tree node for one source file in a BSP target. A nested command handler sends compile, assemble
 * and preprocess to the context's single-file build. Exclude, include and visibility changes go to
 * the build system, and the file location is sent to the context's message target. Command
 * availability depends on whether the owner is an external item and on the entry's Excluded and
 * Public kinds. Properties come from the build system's source items, and the base properties are
 * used when it returns none.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ProjectEngine;

internal class SourceFileNode : ProjectNodeBase<ProjectContext3, ProjectIcons.ImageIndex, ExtendedCodeModel.BspTarget>, IHierarchyNode, IProjectProvider<ExtendedCodeModel.BspTarget>
{
  public SourceFileNode(ProjectContext3 context, HierarchyNodeBase<ProjectContext3, ProjectIcons.ImageIndex, ExtendedCodeModel.BspTarget>.FileEntry entry, ItemServices services)
    : base(context, entry, services)
  {
    CommandTarget = new CommandHandler(this);
  }

  /// <summary>
  /// The context decides read-only state from the owning entry, not from this file alone.
  /// </summary>
  protected override bool IsReadOnly => Context.IsReadOnly(OwnerEntry);

  /// <summary>
  /// Yields null when there is no entry or its owner is not a BspTarget.
  /// </summary>
  ExtendedCodeModel.BspTarget IProjectProvider<ExtendedCodeModel.BspTarget>.Target => Entry?.Owner as ExtendedCodeModel.BspTarget;

  object IHierarchyNode.Entry => Entry;

  protected override ItemResult CreateSubItem(HierarchyNodeBase<ProjectContext3, ProjectIcons.ImageIndex, ExtendedCodeModel.BspTarget>.FileEntry entry, bool flag)
  {
    return Context.CreateItem(entry);
  }

  protected override ItemResult CreateChild(HierarchyNodeBase<ProjectContext3, ProjectIcons.ImageIndex, ExtendedCodeModel.BspTarget>.FileEntry entry, string name)
  {
    return Context.CreateNamedItem(entry, name);
  }

  public override void OnRenamed(string newName)
  {
    base.OnRenamed(newName);
    // Only files owned by a configuration item get a node refresh after renaming.
    if (OwnerEntry.Owner is ConfigurationItem)
      Context.RefreshNode(this);
  }

  public AddStatus GetAddStatus(IEnumerable<IHierarchyNode> nodes)
  {
    // Without an owner there is nothing to add into, so adding is refused.
    if (OwnerEntry.Owner == null)
      return AddStatus.Denied;
    // A node that is not a SourceFileNode yields a null owner, which never equals the non-null
    // owner checked above, so it is denied. For example, two files from target A plus one from B
    // are denied, while an empty sequence is allowed.
    if (nodes.FirstOrDefault(n => (n as SourceFileNode)?.Entry?.Owner != OwnerEntry.Owner) != null)
      return AddStatus.Denied;
    return AddStatus.Allowed;
  }

  public override ItemProperties GetProperties()
  {
    BuildOutputRef output;
    SourceFileItem[] items = Context.BuildSystem.GetSourceItems(this, Entry.Key, out output);
    // Covers both a null and an empty result from the build system.
    if (!items.IsNullOrEmpty())
      return new CustomProperties(new BrowseObject(this), Text, "Source File Properties") { Items = items };
    return base.GetProperties();
  }

  private class CommandHandler : CommandTargetBase
  {
    private readonly SourceFileNode _Node;

    public CommandHandler(SourceFileNode node)
    {
      _Node = node;
    }

    public object Argument => null;

    public void Execute(ICommandSource source, object command)
    {
      if (command is BuildAction action)
      {
        // Build actions other than Compile are ignored.
        if (action == BuildAction.Compile)
          _Node.Context.BuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Compile);
      }
      else if (command is FileCommand fileCommand)
      {
        var entry = _Node.Entry;
        switch (fileCommand)
        {
          case FileCommand.Assemble:
            _Node.Context.BuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Assemble);
            break;
          case FileCommand.Preprocess:
            _Node.Context.BuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Preprocess);
            break;
          case FileCommand.ExcludeFromBuild:
            _Node.Context.BuildSystem.SetExcludedFromBuild(entry, true);
            break;
          case FileCommand.IncludeInBuild:
            _Node.Context.BuildSystem.SetExcludedFromBuild(entry, false);
            break;
          // File settings are reset before the exclusion is applied.
          case FileCommand.ExcludeAndReset:
            _Node.Context.ResetFileSettings(entry);
            _Node.Context.BuildSystem.SetExcludedFromBuild(entry, true);
            break;
          case FileCommand.MakePrivate:
            _Node.Context.BuildSystem.SetFileVisibility(entry.Owner, false, entry.Path);
            break;
          case FileCommand.MakePublic:
            _Node.Context.BuildSystem.SetFileVisibility(entry.Owner, true, entry.Path);
            break;
          case FileCommand.ShowFileLocation:
            // The path is normalized before it is sent to the context's message target.
            AppHost.Toolchain2.Current.Send(_Node.Context.MessageTarget, new MessageData(PathHelper2.Normalize(entry.Path)), null);
            break;
        }
      }
    }

    /// <summary>
    /// Entries owned by an external item cannot be changed. Most file commands check this, but
    /// Compile and ShowFileLocation do not.
    /// </summary>
    private bool CanModify => !(_Node.Entry.Owner is ExternalItem);

    public bool? QueryStatus(object command)
    {
      if (command is FileCommand fileCommand)
      {
        switch (fileCommand)
        {
          case FileCommand.Assemble:
            return CanModify && _Node.Context.CanBuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Assemble);
          case FileCommand.Preprocess:
            return CanModify && _Node.Context.CanBuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Preprocess);
          case FileCommand.ExcludeFromBuild:
            // Offered only while the entry lacks the Excluded kind. The opposite check on
            // IncludeInBuild keeps the two commands mutually exclusive.
            return CanModify && _Node.Entry?.HasKind(EntryKind.Excluded) == false;
          case FileCommand.ExcludeAndReset:
            // Also requires the context to report that this entry has file settings it can reset.
            return CanModify && _Node.Entry?.HasKind(EntryKind.Excluded) == false && _Node.Context.CanResetFileSettings(_Node.Entry);
          case FileCommand.IncludeInBuild:
            return CanModify && _Node.Entry?.HasKind(EntryKind.Excluded) == true;
          case FileCommand.MakePrivate:
            // Offered for public entries only, and only when the build system allows that owner
            // and path to become private.
            return CanModify && _Node.Entry?.HasKind(EntryKind.Public) == true && _Node.Context.BuildSystem.CanSetFileVisibility(_Node.Entry.Owner, false, _Node.Entry.Path);
          case FileCommand.MakePublic:
            return CanModify && _Node.Entry?.HasKind(EntryKind.Public) == false && _Node.Context.BuildSystem.CanSetFileVisibility(_Node.Entry.Owner, true, _Node.Entry.Path);
          case FileCommand.ShowFileLocation:
            return true;
          default:
            // File commands with no case here report null instead of true or false.
            return null;
        }
      }

      if (command is BuildAction action)
      {
        if (action == BuildAction.Compile)
          return _Node.Context.CanBuildSingleFile(_Node.SourceInfo.FullPath, SingleFileBuildMode.Compile);
        return null;
      }

      return null;
    }
  }
}
