using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// The code-model editor of an embedded project (Arduino, WICED, ESP-IDF, Mbed): edits the
/// project's own build files (makefiles, sketch settings) when sources are added, renamed or
/// removed in the project tree, and keeps those edits on the model that the last query read, so
/// that the tree shows them before the next query reads them back from the build files.
/// </summary>
internal abstract class ComponentModelBase : TargetResolver<BuildTarget2, NodeHelper>, IProjectWriter<BuildTarget2>, IDisposable
{
	readonly BuildSystemBase _Owner;

	/// <summary>
	/// The edits since the last query, by the full path of the target they were made to.
	/// </summary>
	readonly Dictionary<string, TargetEdits> _Edits = new Dictionary<string, TargetEdits>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// The property pages of the targets are made from the rule files that the project reads.
	/// </summary>
	protected ComponentModelBase(BuildSystemBase project)
		: base(null, project)
	{
		_Owner = project;
	}

	/// <summary>
	/// True while the project reads its code model: the build files must not be edited then.
	/// </summary>
	protected bool IsRefreshInProgress => _Owner.IsCodeModelUpdateInProgress;

	/// <summary>
	/// Nothing is recorded before sources are added to a target of a code-model project: its build
	/// files are edited by AddSourceFolders itself.
	/// </summary>
	public virtual void AddSource(BuildTarget2 target, SourceChangeKind kind)
	{
	}

	public abstract void AddSourceFolders(BuildTarget2 target, ComponentEntry[] entries, ChangeBatch batch, VirtualSourceFolder folder, SourceAdditionOptions options = SourceAdditionOptions.Default);

	/// <summary>
	/// The path under which the target's edits are kept (the target whose build file lists the
	/// sources).
	/// </summary>
	protected abstract string GetProjectItemPath(BuildTarget2 target);

	protected abstract void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode group, string oldPath, string newPath, ComponentEntry[] entries, bool flag);

	/// <summary>
	/// Renames the file in the build files; a null name removes it.
	/// </summary>
	protected abstract void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string newName, bool flag, out bool handled);

	/// <summary>
	/// Whether the file is one that the code model lists for a target (so the build files hold
	/// it), and what the tree may do to it on delete: remove it from the project, which renames it
	/// to no name in the build files. Each kind of project narrows or widens this.
	/// </summary>
	public virtual bool TryGetItemState(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, out DeleteFlags kind)
	{
		kind = DeleteFlags.None;
		if (file?.Owner == null)
			return false;
		kind = DeleteFlags.RemoveFromProject;
		return true;
	}

	/// <summary>
	/// Renames (newName) or removes (null) a file of the tree in the project's build files, before
	/// its tree node moves or deletes the file itself (deleteFile: the file goes from the disk too).
	/// What the kind of project leaves unhandled is kept as an edit of the file's target, so that
	/// the tree shows the new name (or no file) before the next query. The result's handle holds
	/// back the project's reaction to the file's change on disk until the node disposes it.
	/// </summary>
	public NodeResult UpdateFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string newName, bool deleteFile)
	{
		BeginSourceUpdate();
		ComponentEntry oldEntry = file.SourcePath;
		ComponentEntry newEntry = newName == null ? null : oldEntry.WithFileName(newName);

		RenameProjectFile(file, newName, deleteFile, out bool handled);
		if (!handled)
		{
			if (file.Owner is BuildTarget2 target)
			{
				var edits = GetModelEntry(GetProjectItemPath(target));
				lock (_Edits)
				{
					edits.AddedSources.RemoveAll(e => string.Equals(e.FullPath, oldEntry.FullPath, StringComparison.InvariantCultureIgnoreCase));
					edits.Overrides[oldEntry.FullPath] = new SourceOverride { Replacement = newEntry };
				}
			}
			// The kind of project may have given the file its new name itself.
			if (newName != null && file.SourcePath == oldEntry)
				file.ApplySegment(newName, true);
		}

		NodeResult result = default(NodeResult);
		result.OldPath = _Owner.GetBrowseSettings(oldEntry.FullPath);
		if (newEntry != null)
		{
			result.NewPath = _Owner.GetBrowseSettings(newEntry.FullPath);
			if (_Owner.RemoteFileSystem == null)
				result.Handle = _Owner.RenameLocalFile(result.OldPath.LocalPath, result.NewPath.LocalPath);
		}
		else if (_Owner.RemoteFileSystem == null)
			result.Handle = _Owner.DeleteLocalFiles(Priority3.Medium, new[] { result.OldPath.LocalPath });
		return result;
	}

	/// <summary>
	/// Renames (newName) or removes (null) a folder of the tree: the kind of project moves or
	/// removes the folder in its build files and on disk (deleteFolder: from the disk too), and the
	/// files under it are kept as edits of their targets under the new folder (or as removed). The
	/// result's handles hold back the project's reaction to the changes on disk until the node
	/// disposes them.
	/// </summary>
	public FolderUpdateResult UpdateFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode folder, string newName, bool deleteFolder)
	{
		BeginSourceUpdate();
		var files = new List<SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode>();
		CollectFiles(folder, files);

		string oldFolder = folder.FilePath;
		string newFolder = newName == null ? null : folder.Path.WithFileName(newName).FullPath;
		bool local = _Owner.RemoteFileSystem == null;

		var result = new FolderUpdateResult();
		result.Primary.OldPath = _Owner.GetBrowseSettings(oldFolder);
		if (newFolder != null)
			result.Primary.NewPath = _Owner.GetBrowseSettings(newFolder);
		if (local)
			result.Primary.Handle = _Owner.SuppressChangeNotifications(Priority3.Medium, newFolder == null ? new[] { result.Primary.OldPath.LocalPath } : new[] { result.Primary.OldPath.LocalPath, result.Primary.NewPath.LocalPath });

		result.Related = new NodeResult[files.Count];
		for (int i = 0; i < files.Count; i++)
		{
			ComponentEntry oldEntry = files[i].SourcePath;
			ComponentEntry newEntry = null;
			if (newFolder != null)
			{
				// The file keeps its place under the folder: a/b/c.cpp of folder a/b renamed to d is a/d/c.cpp.
				string relative = oldEntry.FullPath.Substring(Math.Min(oldFolder.Length, oldEntry.FullPath.Length)).TrimStart('/', '\\');
				newEntry = oldEntry.GetRelatedItem(System.IO.Path.Combine(newFolder, relative));
			}

			if (files[i].Owner is BuildTarget2 target)
			{
				var edits = GetModelEntry(GetProjectItemPath(target));
				lock (_Edits)
					edits.Overrides[oldEntry.FullPath] = new SourceOverride { Replacement = newEntry };
			}

			result.Related[i].OldPath = _Owner.GetBrowseSettings(oldEntry.FullPath);
			if (newEntry != null)
			{
				result.Related[i].NewPath = _Owner.GetBrowseSettings(newEntry.FullPath);
				if (local)
					result.Related[i].Handle = _Owner.RenameLocalFile(result.Related[i].OldPath.LocalPath, result.Related[i].NewPath.LocalPath);
			}
			else if (local)
				result.Related[i].Handle = _Owner.DeleteLocalFiles(Priority3.Medium, new[] { result.Related[i].OldPath.LocalPath });
		}

		RenameProjectFolder(folder, oldFolder, newName, files.Select(f => f.SourcePath).ToArray(), deleteFolder);
		return result;
	}

	static void CollectFiles(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode folder, List<SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode> files)
	{
		foreach (var item in folder.Items.EnsureNotNull())
		{
			if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file)
				files.Add(file);
			else if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode subfolder)
				CollectFiles(subfolder, files);
		}
	}

	/// <summary>
	/// Starts an edit of the build files; refused while the code model is being read.
	/// </summary>
	protected void BeginSourceUpdate()
	{
		if (IsRefreshInProgress)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");
	}

	/// <summary>
	/// The edits kept for the target with the given path (made on first use).
	/// </summary>
	protected TargetEdits GetModelEntry(string targetPath)
	{
		lock (_Edits)
			return _Edits.GetOrInsertNew(targetPath ?? "");
	}

	/// <summary>
	/// Records sources added to the target's build file, so that the model shows them.
	/// </summary>
	protected void AddSourcesToModel(string targetPath, IEnumerable<ComponentEntry> entries)
	{
		var edits = GetModelEntry(targetPath);
		lock (_Edits)
		{
			foreach (var entry in entries)
			{
				edits.AddedSources.Add(entry);
				edits.Overrides.Remove(entry.FullPath);
			}
		}
	}

	/// <summary>
	/// Applies the kept edits to what a query found: each edited target gets its added sources
	/// (with the compiler arguments of its first source) and loses or renames the sources that
	/// were removed or renamed. Applying them twice changes nothing more.
	/// </summary>
	public virtual ProjectAnalysisResult[] ProcessItems(ProjectAnalysisResult[] results)
	{
		lock (_Edits)
		{
			if (_Edits.Count == 0)
				return results;

			foreach (var result in results ?? new ProjectAnalysisResult[0])
			{
				foreach (var node in (result?.CodeModel?.Targets?.Values).EnsureNotNull())
				{
					if (node.FullPath == null || !_Edits.TryGetValue(node.FullPath, out var edits))
						continue;
					if (node.Inputs == null)
						node.Inputs = new List<CodeModel2.InputInfo>();

					for (int i = 0; i < node.Inputs.Count; i++)
					{
						var entry = node.Inputs[i].Entry ?? node.Inputs[i].Source?.Entry;
						if (entry == null || !edits.Overrides.TryGetValue(entry.FullPath, out var replacement))
							continue;
						if (replacement.Replacement == null)
							node.Inputs.RemoveAt(i--);
						else
						{
							var source = node.Inputs[i].Source;
							node.Inputs[i] = new CodeModel2.InputInfo(new CodeModel2.SourceFileInfo(replacement.Replacement, source?.ObjectFile, source?.Arguments ?? new string[0]));
						}
					}

					string[] arguments = node.Inputs.FirstOrDefault()?.Source?.Arguments ?? new string[0];
					foreach (var added in edits.AddedSources)
					{
						if (!node.Inputs.Any(input => string.Equals((input.Entry ?? input.Source?.Entry)?.FullPath, added.FullPath, StringComparison.InvariantCultureIgnoreCase)))
							node.Inputs.Add(new CodeModel2.InputInfo(new CodeModel2.SourceFileInfo(added, null, arguments)));
					}
				}
			}
		}
		return results;
	}

	/// <summary>
	/// The property rules of a target (or of one of its files); a kind of project without rules of
	/// its own (WICED) has none, so its targets show no extra property pages.
	/// </summary>
	protected override PropertyDescriptorSet Resolve(ITargetHolder<BuildTarget2> target, ComponentEntry entry, out NodeHelper location)
	{
		location = null;
		return null;
	}

	protected override PropertySet CreateSession(ITargetHolder<BuildTarget2> target, ComponentEntry entry) => null;

	/// <summary>
	/// The property session of a target (or of one of its files) whose properties come from the
	/// project's own build settings: the target's rules (Resolve) made into properties by the
	/// router's statement rules, which read the settings through the factory (the mbed
	/// configuration, the sketch's flags). A target without rules has no session.
	/// </summary>
	protected PropertySet CreatePropertySet<_Statement, _NewStatementArgs>(ITargetHolder<BuildTarget2> holder, ComponentEntry entry, IStatementFactory<_Statement, _NewStatementArgs> factory, StatementRouter<_Statement, _NewStatementArgs> router) where _Statement : ComponentReference
	{
		PropertyDescriptorSet rules = Resolve(holder, entry, out _);
		if (rules == null)
			return null;

		BuildTarget2 target = holder?.Value2;
		var backtrace = new Dravidor.PropertyEngine.TargetBacktraceEntry { RawFilePath = _Owner.ProjectFilePath, LineNumber = 0, StatementName = target?.DisplayName };
		var logger = new IRewriteLogger
		{
			Name = target?.DisplayName,
			Backtrace = new[] { backtrace },
			Statement = new Dravidor.PropertyEngine.StatementReference { Backtrace = backtrace, IsPrimary = true },
			BaseDirectory = _Owner.ProjectLocation.Path,
		};
		return rules.CreateProperties(logger, factory, entry?.FullPath, router, null);
	}

	/// <summary>
	/// Forgets the kept edits: the next query reads them from the build files.
	/// </summary>
	protected virtual void ResetCaches()
	{
		lock (_Edits)
			_Edits.Clear();
	}

	/// <summary>
	/// Called by the project before it reads its code model again.
	/// </summary>
	internal void OnCodeModelReloading() => ResetCaches();

	/// <summary>
	/// Called when the items of a target changed outside the editor; the kept edits stay.
	/// </summary>
	public virtual void OnItemsChanged(BuildTarget2 target)
	{
	}

	public virtual void Dispose()
	{
	}

	/// <summary>
	/// The edits made in the project tree to one target's sources since the last query: the
	/// sources added, the sources renamed (Replacement) or removed (Replacement null) by full
	/// path, and what the kind of project keeps with them (annotations).
	/// </summary>
	public class TargetEdits
	{
		public readonly List<ComponentEntry> AddedSources = new List<ComponentEntry>();
		public readonly Dictionary<string, SourceOverride> Overrides = new Dictionary<string, SourceOverride>(StringComparer.InvariantCultureIgnoreCase);
		readonly Dictionary<Type, CodeModel2.Annotation> _Annotations = new Dictionary<Type, CodeModel2.Annotation>();

		/// <summary>
		/// The target's annotation of the type, made on first use.
		/// </summary>
		public T GetOrCreate<T>() where T : CodeModel2.Annotation, new()
		{
			lock (_Annotations)
			{
				if (!_Annotations.TryGetValue(typeof(T), out var annotation))
					_Annotations[typeof(T)] = annotation = new T();
				return (T)annotation;
			}
		}
	}

	public class SourceOverride
	{
		public ComponentEntry Replacement;
	}
}
