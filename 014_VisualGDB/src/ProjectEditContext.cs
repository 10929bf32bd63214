/*
 * Collects file and folder edits for a Visual C++ project in memory and applies them all when the
 * context is disposed. Callers add, remove or replace files and subfolders through a tree of
 * FolderEditContext objects. That tree starts at RootFolder or at the separate sources and headers
 * folders, and these calls only record entries and bump counters. Dispose then takes one of two
 * paths. The first edits the live project through the VCProjectEngine object model via
 * ProjectSyncer. The second rewrites XML directly: a .vcxproj and its .filters file through
 * VcxprojEditor, or a .vcproj through VcprojEditor. The XML path is chosen for many small edits,
 * offline updates, package information, or when quick verification of modified folders fails.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF;

/// <summary>
/// Meant to be used as a scoped batch: no recorded edit except ReplaceFile reaches the project
/// until Dispose runs.
/// </summary>
internal class ProjectEditContext : IProjectEditContext, IDisposable
{
	/// <summary>
	/// _LargeFileUpdateCount and _SmallFileUpdateCount drive Dispose. Both being zero (with no
	/// package info) means nothing is applied, and the small count is compared with the fast-import
	/// threshold.
	/// </summary>
	int _LargeFileUpdateCount, _SmallFileUpdateCount, _GroupMergeCount;
	readonly string _InitialFormat;
	VcProjectSource _UnderlyingProject;
	readonly string _ProjectFolder;

	/// <summary>
	/// When set, Dispose forces the XML path and VcxprojEditor writes these values into the package
	/// definition property group.
	/// </summary>
	ProjectPackageInformation? _PackageInformation;
	/// <summary>
	/// Set by RequestOfflineUpdate; forces the XML path in Dispose.
	/// </summary>
	bool _OfflineUpdate;

	/// <summary>
	/// Folders whose ReplaceContents produced at least one entry with an unexpanded path. Dispose
	/// checks these against the live project before choosing the object-model path.
	/// </summary>
	HashSet<FolderEditContext> _ModifiedFolders = new HashSet<FolderEditContext>();
	/// <summary>
	/// Filled with the bare file names of every project file on the first ContainsFileWithName call
	/// and not refreshed afterwards, so files added later through this context are not in it.
	/// </summary>
	HashSet<string> _FileNames = new HashSet<string>();

	public ProjectEditContext(VcProjectSource project, string initialTargetExtension)
	{
		_InitialFormat = initialTargetExtension;
		// The directory derived from this path is the base for every relative path computed by
		// FileEntry and the syncers.
		FullProjectPath = ((IProjectHandle)project).GetFullPath();
		_ProjectFolder = Path.GetDirectoryName(FullProjectPath);
		_UnderlyingProject = project;
		// Three independent root contexts. Root maps to the project top level; Sources and Headers
		// map to the filters found by extension or name when the edits are applied.
		RootFolder = new FolderEditContext(this, FolderEditContext.FolderKind.Root);
		CategorizedFolders = new SourceAndHeaderFolders(new FolderEditContext(this, FolderEditContext.FolderKind.Sources), new FolderEditContext(this, FolderEditContext.FolderKind.Headers));
	}

	public SourceAndHeaderFolders CategorizedFolders
	{
		get; private set;
	}


	public IProjectFolderEditContext RootFolder
	{
		get; private set;
	}

	public string FullProjectPath
	{
		get; private set;
	}

	/// <summary>
	/// Goes through the root folder, so the file is applied at the project top level, not under the
	/// sources or headers filter.
	/// </summary>
	public void AddFile(string path)
	{
		RootFolder.AddFile(path);
	}

	bool _IsFilteringByName;

	/// <summary>
	/// The set uses the default ordinal, case-sensitive comparer, so asking for "Main.c" does not
	/// match a project file "main.c".
	/// </summary>
	public bool ContainsFileWithName(string name)
	{
		if (!_IsFilteringByName)
		{
			_IsFilteringByName = true;
			foreach (VCFile f in _UnderlyingProject.Files)
				_FileNames.Add(Path.GetFileName(f.FullPath));
		}

		return _FileNames.Contains(name);
	}

	/// <summary>
	/// Unlike the other edits, this one changes the live object model at once. RelativePath is
	/// matched case-insensitively, and only the first matching file is rewritten.
	/// </summary>
	public void ReplaceFile(string oldFile, string overrideFullPath)
	{
		foreach (VCFile f in _UnderlyingProject.Files)
			if(StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, oldFile) == 0)
			{
				f.RelativePath = overrideFullPath;
				break;
			}
	}

	/// <summary>
	/// Loops until save returns. Only UnauthorizedAccessException prompts for a retry, and
	/// declining turns into OperationCanceledException for the caller. Other exceptions propagate
	/// unchanged.
	/// </summary>
	private static void SaveWithRetry(Action<string> save, string path)
	{
		while (true)
		{
			try
			{
				save(path);
			}
			catch (UnauthorizedAccessException ex)
			{
				if (Dialogs2.AskRetry("Failed to save " + path + ": " + ex.Message))
					continue;
				throw new OperationCanceledException();
			}
			// Reached only after save returned without throwing.
			break;
		}
	}

	/// <summary>
	/// One node of the requested edit tree. File entries are keyed by bare file name, so a later
	/// entry with the same name in the same folder replaces the earlier one.
	/// </summary>
	private class FolderEditContext : IProjectFolderEditContext
	{
		ProjectEditContext _Parent;

		public enum FolderKind
		{
			Unspecified,
			Sources,
			Headers,
			Root
		}

		/// <summary>
		/// Keyed by file name only, case-insensitively; the FileEntry value carries the full,
		/// relative and unexpanded paths.
		/// </summary>
		public readonly Dictionary<string, FileEntry> Files = new Dictionary<string, FileEntry>(StringComparer.InvariantCultureIgnoreCase);
		public readonly Dictionary<string, FolderEditContext> Subfolders = new Dictionary<string, FolderEditContext>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Set on the placeholder created by RemoveSubfolderByName; the appliers then remove the
		/// matching filter instead of syncing files.
		/// </summary>
		public bool IsRemoved;
		/// <summary>
		/// Filter extension string copied onto a newly created VCFilter by ProjectSyncer; the XML
		/// editors do not read it.
		/// </summary>
		public string CustomFilter;
		/// <summary>
		/// Set by CheckIfFoldersWereReconstructed when the live filter already matches this folder
		/// exactly. ProjectSyncer then skips this folder's files but still visits its subfolders.
		/// </summary>
		public bool IsVerified;
		/// <summary>
		/// Set by ReplaceContents; tells the appliers to remove existing files in the matching
		/// filter that the new list did not include.
		/// </summary>
		public bool IsReplaced;

		readonly string _Name;
		readonly FolderEditContext _ParentFolder;
		/// <summary>
		/// Meaningful only for the three root contexts; subfolders keep Unspecified and resolve
		/// through _ParentFolder instead.
		/// </summary>
		FolderKind _Kind;

		public FolderEditContext(ProjectEditContext parent, FolderEditContext parentFolder, string name)
		{
			_Parent = parent;
			_ParentFolder = parentFolder;
			_Name = name;
		}

		public FolderEditContext(ProjectEditContext parent, FolderKind kind)
			: this(parent, null, null)
		{
			_Kind = kind;
		}

		/// <summary>
		/// relativeCompilerType becomes the MSBuild item type on the vcxproj path, and null lets
		/// the extension settings decide. excludeFromBuild is applied only by ProjectSyncer.
		/// </summary>
		public void AddFile(string relativePath, string relativeCompilerType = null, bool excludeFromBuild = false)
		{
			_Parent._SmallFileUpdateCount++;
			Files[Path.GetFileName(relativePath)] = new FileEntry(relativePath, _Parent._ProjectFolder) { ItemType = relativeCompilerType, ExcludeFromBuild = excludeFromBuild };
		}

		/// <summary>
		/// The additional configuration is written only by VcxprojEditor, as child elements of the
		/// project item.
		/// </summary>
		public void AddFileByFullPath(string fullPath, AdvancedFileConfiguration additionalConfiguration = null)
		{
			_Parent._SmallFileUpdateCount++;
			Files[Path.GetFileName(fullPath)] = new FileEntry(fullPath, _Parent._ProjectFolder) { AdvancedConfiguration = additionalConfiguration };
		}

		/// <summary>
		/// Returns the existing subfolder when the name is already present (case-insensitive), so
		/// repeated calls merge into one node. A non-null filterGuid overwrites any earlier
		/// CustomFilter.
		/// </summary>
		public IProjectFolderEditContext AddFolder(string name, string filterGuid = null)
		{
			_Parent._SmallFileUpdateCount++;
			_Parent._GroupMergeCount++;

			if (!Subfolders.TryGetValue(name, out FolderEditContext sf))
				Subfolders[name] = sf = new FolderEditContext(_Parent, this, name);

			if (filterGuid != null)
				sf.CustomFilter = filterGuid;

			return sf;
		}

		/// <summary>
		/// Records a removal marker instead of deleting anything. RelativePath is set to the
		/// argument as given, so for a rooted argument it holds the full path rather than the one
		/// FileEntry computed.
		/// </summary>
		public void RemoveFileByName(string relativePath)
		{
			Files[Path.GetFileName(relativePath)] = new FileEntry(relativePath, _Parent._ProjectFolder)
			{
				IsRemoval = true,
				RelativePath = relativePath
			};
			_Parent._SmallFileUpdateCount++;
		}

		/// <summary>
		/// Replaces any pending edits under that name with an empty removed placeholder, so earlier
		/// AddFolder work on that subfolder is discarded.
		/// </summary>
		public void RemoveSubfolderByName(string name)
		{
			Subfolders[name] = new FolderEditContext(_Parent, this, name) { IsRemoved = true };
			_Parent._LargeFileUpdateCount++;
			_Parent._GroupMergeCount++;
		}

		/// <summary>
		/// Clears earlier entries, then records the new list; .s files get the ClCompile item type
		/// explicitly.
		/// </summary>
		public void ReplaceContents(FlexibleFileReference[] files)
		{
			Files.Clear();
			IsReplaced = true;

			string projectDir = Path.GetDirectoryName(_Parent.FullProjectPath);
			foreach (var file in files)
			{
				string relativeCompilerType = null;
				if(file.ExpandedFullPath.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase))
					relativeCompilerType = "ClCompile";

				FileEntry f = new FileEntry(file.ExpandedFullPath, projectDir)
				{
					ItemType = relativeCompilerType,
					UnexpandedPath = file.UnexpandedFormIfRelevant,
					AdvancedConfiguration = file.AdditionalConfiguration
				};

				// Adding this folder makes Dispose compare it against the live filter and fall
				// back to XML editing if the two differ.
				if(f.UnexpandedPath != null)
					_Parent._ModifiedFolders.Add(this);

				Files[Path.GetFileName(file.ExpandedFullPath)] = f;
			}
			_Parent._LargeFileUpdateCount++;
		}

		/// <summary>
		/// One requested file or removal. FullPath is used for object-model matching, RelativePath
		/// and DotRelativePath for .vcproj, and EffectivePath for .vcxproj.
		/// </summary>
		public class FileEntry
		{
			public bool ExcludeFromBuild;
			public string RelativePath;
			public string FullPath;
			public string ItemType;
			public AdvancedFileConfiguration AdvancedConfiguration;
			public bool IsRemoval;
			public string UnexpandedPath;

			/// <summary>
			/// Example: "src\a.c" becomes ".\src\a.c", while "..\lib\b.c" and a rooted path are
			/// returned unchanged. Used for the RelativePath attribute in .vcproj files.
			/// </summary>
			public string DotRelativePath
			{
				get
				{
					if (RelativePath.StartsWith(@".\") || RelativePath.StartsWith(@"..\") || Path.IsPathRooted(RelativePath))
						return RelativePath;
					return ".\\" + RelativePath;
				}
			}

			/// <summary>
			/// The form written into and looked up by .vcxproj Include attributes and compared
			/// during verification: the unexpanded path when one was supplied, else the relative
			/// path.
			/// </summary>
			public string EffectivePath => UnexpandedPath ?? RelativePath;

			/// <summary>
			/// A rooted path is kept as FullPath and made relative to projectDir. A relative one is
			/// taken as relative to projectDir, so with projectDir C:\p the input "src\a.c" gives
			/// FullPath C:\p\src\a.c.
			/// </summary>
			public FileEntry(string fullPath, string projectDir)
			{
				if (Path.IsPathRooted(fullPath))
				{
					FullPath = fullPath;
					RelativePath = BreakpointMatcher.MakeRelativePath(projectDir, fullPath, false);
				}
				else
				{
					FullPath = Path.Combine(projectDir, fullPath);
					RelativePath = fullPath;
				}
			}
		}


		/// <summary>
		/// Maps this edit folder to the matching node of the live filter tree and caches results in
		/// the given dictionary so siblings share parent lookups. A subfolder resolves its parent
		/// and then looks up its own name among the parent's children. Null at any level means no
		/// matching filter exists.
		/// </summary>
		internal FilterNode ResolveFilterNode(Dictionary<FolderEditContext, FilterNode> cache)
		{
			if (cache.TryGetValue(this, out FilterNode result))
				return result;

			if(_ParentFolder != null)
			{
				FilterNode parent = _ParentFolder.ResolveFilterNode(cache);
				if (parent == null)
					return null;

				var childNodes = parent.ChildNodes;
				if (childNodes == null)
					result = null;
				else
					result = DataExtensions.GetOrDefault(childNodes, _Name);
			}
			else
			{
				// Any object-model failure leaves result null, which
				// CheckIfFoldersWereReconstructed treats as a mismatch.
				try
				{
					switch (_Kind)
					{
						case FolderKind.Sources:
							result = FilterNode.FromFilter(ProjectSyncer.FindSourcesFilter(_Parent._UnderlyingProject.VCProject, null));
							break;
						case FolderKind.Headers:
							result = FilterNode.FromFilter(ProjectSyncer.FindHeadersFilter(_Parent._UnderlyingProject.VCProject, null));
							break;
						case FolderKind.Root:
							result = new FilterNode.ProjectRootNode(_Parent._UnderlyingProject.VCProject);
							break;
					}
				}
				catch
				{
				}
			}

			// Null results are cached too, so a folder with no matching filter is not resolved
			// again.
			cache[this] = result;
			return result;
		}

		/// <summary>
		/// Lazy wrapper over the live filter tree, so verification only enumerates the branches it
		/// visits.
		/// </summary>
		public abstract class FilterNode
		{
			public abstract Dictionary<string, FilterNode> ChildNodes { get; }

			public abstract Dictionary<string, VCFile> GetFiles();

			/// <summary>
			/// Returns null for a missing sources or headers filter, so ResolveFilterNode reports
			/// no match.
			/// </summary>
			internal static FilterNode FromFilter(VCFilter filter)
			{
				if (filter == null)
					return null;
				return new FilterFolderNode(filter);
			}

			protected FilterNode()
			{
			}

			public class FilterFolderNode : FilterNode
			{
				Dictionary<string, FilterNode> _ChildNodes;
				readonly VCFilter _Filter;

				public FilterFolderNode(VCFilter filter)
				{
					_Filter = filter;
				}

				public override Dictionary<string, FilterNode> ChildNodes
				{
					get
					{
						// Built on first access and kept. If enumeration throws, _ChildNodes stays
						// null, the getter returns null, and the next access tries again.
						if (_ChildNodes == null)
						{
							try
							{
								_ChildNodes = DataExtensions.ToOverridingDictionary<string, FilterNode, VCFilter>(((IVCCollection)_Filter.Filters).OfType<VCFilter>(), f => f.Name, f => new FilterFolderNode(f), null);
							}
							catch
							{
							}
						}
						return _ChildNodes;
					}
				}

				/// <summary>
				/// Not cached: each call re-reads the filter's files, keyed by VCFile.Name so they
				/// line up with the name keys of FolderEditContext.Files.
				/// </summary>
				public override Dictionary<string, VCFile> GetFiles()
				{
					return DataExtensions.ToOverridingDictionary<string, VCFile>(((IVCCollection)_Filter.Files).OfType<VCFile>(), f => f.Name, null);
				}
			}

			/// <summary>
			/// Stands for the project's top level, whose child filters and files come straight from
			/// the VCProject.
			/// </summary>
			public class ProjectRootNode : FilterNode
			{
				VCProject _Project;
				Dictionary<string, FilterNode> _ChildNodes;

				public ProjectRootNode(VCProject project)
				{
					_Project = project;
				}

				public override Dictionary<string, FilterNode> ChildNodes
				{
					get
					{
						if (_ChildNodes == null)
						{
							try
							{
								_ChildNodes = DataExtensions.ToOverridingDictionary<string, FilterNode, VCFilter>(((IVCCollection)_Project.Filters).OfType<VCFilter>(), f => f.Name, f => new FilterFolderNode(f), null);
							}
							catch
							{
							}
						}
						return _ChildNodes;
					}
				}

				public override Dictionary<string, VCFile> GetFiles()
				{
					return DataExtensions.ToOverridingDictionary<string, VCFile>(((IVCCollection)_Project.Files).OfType<VCFile>(), f => f.Name, null);
				}
			}
		}
	}

	/// <summary>
	/// Returns early when no change was counted and no package info was set. Example: with a
	/// threshold of 50, sixty AddFile calls choose XML. Ten calls with three modified folders that
	/// all verify use the object model.
	/// </summary>
	public void Dispose()
	{
		if (_LargeFileUpdateCount == 0 && _SmallFileUpdateCount == 0 && _PackageInformation == null)
			return;

		// The threshold comes from user settings; edit counts above it go through XML rewriting
		// instead of object-model calls.
		bool updateUsingXML = _SmallFileUpdateCount > ExtensionHost.ServiceLocator.GetSettings().Common.GUI.FastFileImportThreshold;
		if (_OfflineUpdate || _PackageInformation != null)
			updateUsingXML = true;

		if (_ModifiedFolders.Count > 0 && !updateUsingXML)
		{
			// More than 15 modified folders skips verification and goes straight to XML; any
			// exception during verification also selects XML.
			if (_ModifiedFolders.Count > 15)
				updateUsingXML = true;
			else
			{
				try
				{
					if (CheckIfFoldersWereReconstructed())
						updateUsingXML = true;
				}
				catch
				{
					updateUsingXML = true;
				}
			}
		}

		if (updateUsingXML)
		{
			string projectFile = FullProjectPath;
			// Both XML branches run inside the scope returned by EditMSBuildMode, which is
			// disposed after the file is written. Any other extension throws.
			if (projectFile.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase))
			{
				using (_UnderlyingProject.EditMSBuildMode())
					new VcxprojEditor(projectFile).ApplyAndSave(this);
			}
			else if (projectFile.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase))
			{
				using (_UnderlyingProject.EditMSBuildMode())
					new VcprojEditor(projectFile).Apply(this);
			}
			else
				throw new Exception("Unsupported project file extension for " + projectFile);
		}
		else
		{
			// First pass: a syncer with estimateOnly true walks the tree without changing the
			// project, only counting progress steps.
			var context = new ProjectSyncer(_UnderlyingProject.VCProject, ((IProjectHandle)_UnderlyingProject).GetFullPath(), true);
			context.Sync(this);

			int total = context.progress.Progress;
			context.progress.Maximum = total;
			// Second pass uses a fresh syncer that makes the changes; the first pass's count
			// becomes its progress maximum.
			context = new ProjectSyncer(_UnderlyingProject.VCProject, ((IProjectHandle)_UnderlyingProject).GetFullPath(), false);

			// With more than 10 steps, a progress window is shown and the sync runs from
			// ContentRendered, so the window is visible first. The window closes in finally even
			// if the sync throws.
			if (total > 10)
			{
				var w = new SourceAddingProgressWindow() { DataContext = context.progress };
				context.progress.Maximum = total;
				context.progress.PropertyChanged += (a, ea) => System.Windows.Forms.Application.DoEvents(); //To ensure that the UI does not get stuck
				w.ContentRendered += (a, ea) =>
				{
					try
					{
						context.Sync(this);
					}
					finally
					{
						w.Close();
					}
				};
				ExtensionHost.ShowWindow(w);
			}
			else
				context.Sync(this);
		}
	}

	/// <summary>
	/// Returns true when the object-model path should not be used for the modified folders. That
	/// covers an unresolved filter, more than 300 ms elapsed, a different file count, a missing
	/// file name, or an unexpanded path that differs. For example, a folder holding a.c and b.c
	/// fails when its filter holds a.c, b.c and c.c.
	/// </summary>
	private bool CheckIfFoldersWereReconstructed()
	{
		ActivityClock clock = new ActivityClock();
		Dictionary<FolderEditContext, FolderEditContext.FilterNode> cachedTrees = new Dictionary<FolderEditContext, FolderEditContext.FilterNode>();

		foreach (FolderEditContext folder in _ModifiedFolders)
		{
			var tree = folder.ResolveFilterNode(cachedTrees);

			if (tree == null)
				return true;

			// The 300 ms budget runs from the start of the whole check, not per folder.
			if (clock.GetElapsedMilliseconds() > 300)
				return true;


			var existing = tree.GetFiles();
			if (clock.GetElapsedMilliseconds() > 300)
				return true;

			if (existing.Count != folder.Files.Count)
				return true;

			foreach (var file in folder.Files)
			{
				if (!existing.TryGetValue(file.Key, out var eFile))
					return true;

				// Exact, case-sensitive comparison with the form the XML path would write into
				// Include.
				if (eFile.UnexpandedRelativePath != file.Value.EffectivePath)
					return true;
			}

			// Only reached when every file matched; ProjectSyncer skips this folder's files later.
			folder.IsVerified = true;
		}

		return false;

	}

	public override string ToString()
	{
		return $"({_LargeFileUpdateCount} large and {_SmallFileUpdateCount} small changes pending)";
	}

	/// <summary>
	/// Stored for Dispose, where a non-null value forces the XML path. Only VcxprojEditor writes
	/// it; VcprojEditor does not read it.
	/// </summary>
	public void SetPackageInformation(ProjectPackageInformation packageInformation)
	{
		_PackageInformation = packageInformation;
	}

	public void RequestOfflineUpdate()
	{
		_OfflineUpdate = true;
	}

	/// <summary>
	/// Applies the edit tree through the VCProjectEngine object model, pairing each edit folder
	/// with the matching VCFilter (null meaning the project top level). With _Replace true it
	/// changes nothing and only counts steps in progress.
	/// </summary>
	class ProjectSyncer
	{
		VCFilter _SourcesFilter, _HeadersFilter;
		readonly VCProject _Project;
		readonly string _ProjectDir;
		bool _Replace;
		public SourceAddingProgressWindow.ProgressContext progress = new SourceAddingProgressWindow.ProgressContext();

		public ProjectSyncer(VCProject project, string projectFilePath, bool estimateOnly)
		{
			_Project = project;
			_ProjectDir = Path.GetDirectoryName(projectFilePath);

			// _Replace holds estimateOnly; every mutation below is guarded by !_Replace.
			_Replace = estimateOnly;
			var filters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
			_SourcesFilter = FindSourcesFilter(project, filters);
			_HeadersFilter = FindHeadersFilter(project, filters);
		}

		/// <summary>
		/// Takes the first filter whose extension string contains "cpp" as a substring, else one
		/// whose name contains "source files" in any case. Returns null when neither exists.
		/// </summary>
		public static VCFilter FindSourcesFilter(VCProject project, VCFilter[] filters = null)
		{
			filters = filters ?? ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();

			var result = filters.FirstOrDefault(f => f.Filter.Contains("cpp"));
			if(result == null)
				result = filters.FirstOrDefault(f => f.Name.ToLower().Contains("source files"));
			return result;
		}

		public static VCFilter FindHeadersFilter(VCProject project, VCFilter[] filters = null)
		{
			filters = filters ?? ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
			var result = filters.FirstOrDefault(f => f.Filter.Contains("hpp"));
			if (result == null)
				result = filters.FirstOrDefault(f => f.Name.ToLower().Contains("header files"));
			return result;
		}

		/// <summary>
		/// Existing files in the filter are matched by normalized full path and left alone; others
		/// are added. If adding by relative path throws, it retries with the full path, and a
		/// failure there is logged while the walk continues.
		/// </summary>
		private void AddFiles(FolderEditContext folder, VCFilter parent)
		{
			if (folder == null)
				return;

			if (folder.IsRemoved)
			{
				// Removes the filter itself; a removed folder with no filter has nothing to remove
				// here.
				if(!_Replace && parent != null)
					parent.Remove();
				progress.Progress++;
			}
			else if(!folder.IsVerified)
			{
				// Both sides pass through the same separator replacement and Path.GetFullPath, and
				// the dictionary ignores case, so equal paths written differently still match.
				Dictionary<string, ExistingFile> existing = new Dictionary<string, ExistingFile>(StringComparer.InvariantCultureIgnoreCase);
				if (parent != null)
				{
					foreach (var file in ((IVCCollection)parent.Files).OfType<VCFile>())
						existing[Path.GetFullPath(file.FullPath.Replace('\\', '/'))] = new ExistingFile(file);
				}

				foreach (var file in folder.Files.Values)
				{
					progress.Progress++;
					progress.CurrentFileName = Path.GetFileName(file.RelativePath);

					if (existing.TryGetValue(Path.GetFullPath(file.FullPath.Replace('\\', '/')), out var eFile))
					{
						eFile.IsMatched = true;
						continue;
					}

					if (!_Replace)
					{
						try
						{
							VCFile added = null;
							try
							{
								if (parent != null)
									added = (VCFile)parent.AddFile(file.RelativePath);
								else
									added = (VCFile)_Project.AddFile(file.RelativePath);
							}
							catch
							{
								if (parent != null)
									added = (VCFile)parent.AddFile(file.FullPath);
								else
									added = (VCFile)_Project.AddFile(file.FullPath);
							}

							ApplyAdditionalSettings(added, file);
						}
						catch (Exception ex)
						{
							Diagnostics2.Log.Error(ex, "Failed to add " + file.RelativePath);
						}
					}
				}

				// Only replaced folders remove unmatched existing files; in estimate mode the step
				// is only counted.
				if (folder.IsReplaced)
				{
					foreach (var file in existing.Values)
						if (!file.IsMatched)
						{
							progress.Progress++;
							if (!_Replace)
								file.File.Remove();
						}
				}
			}

			// Subfolders are visited even for verified folders, so their own edits still apply.
			foreach (var kv in folder.Subfolders)
			{
				if (kv.Value.IsRemoved)
				{
					progress.Progress++;
					if(!_Replace)
						((IVCCollection)(parent != null ? parent.Filters : _Project.Filters)).OfType<VCFilter>().FirstOrDefault(f => f.Name == kv.Key)?.Remove();
					continue;
				}

				VCFilter sub;
				if(parent != null)
					sub = ((IVCCollection)parent.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == kv.Key);
				else
					sub = ((IVCCollection)_Project.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == kv.Key);

				// In estimate mode a new filter is not created, so sub stays null and the
				// recursion counts every file of that subtree.
				if (sub == null && !_Replace)
				{
					sub = parent != null ? (VCFilter)parent.AddFilter(kv.Key) : (VCFilter)_Project.AddFilter(kv.Key);
					if (kv.Value.CustomFilter != null)
						sub.Filter = kv.Value.CustomFilter;
				}

				AddFiles(kv.Value, sub);
			}
		}

		/// <summary>
		/// Sets ExcludedFromBuild on every configuration of the newly added file; additional
		/// configuration is not applied on this path.
		/// </summary>
		private void ApplyAdditionalSettings(VCFile file, FolderEditContext.FileEntry addedFile)
		{
			if(addedFile.ExcludeFromBuild)
				try
				{
					foreach (VCFileConfiguration fc in (IVCCollection)file.FileConfigurations)
						fc.ExcludedFromBuild = true;
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to exclude " + addedFile.RelativePath + " from build");
				}
		}

		class ExistingFile
		{
			public bool IsMatched;
			public readonly VCFile File;

			public ExistingFile(VCFile file)
			{
				File = file;
			}
		}

		/// <summary>
		/// Applies sources, then headers, then the root tree, each against its own starting filter.
		/// </summary>
		internal void Sync(ProjectEditContext parent)
		{
			AddFiles((FolderEditContext)parent.CategorizedFolders.Sources, _SourcesFilter);
			AddFiles((FolderEditContext)parent.CategorizedFolders.Headers, _HeadersFilter);
			AddFiles((FolderEditContext)parent.RootFolder, null);
		}
	}

	/// <summary>
	/// Edits a .vcxproj and its optional .filters file as XML. The constructor indexes items by
	/// Include and filters by path. AddFiles marks entries kept or removed and appends new
	/// elements, and ApplyAndSave deletes what is removed and not kept, then saves.
	/// </summary>
	private class VcxprojEditor
	{
		private string _FilePath;
		readonly XmlDocument _ProjDocument;
		readonly XmlDocument _FilterDocument;
		XmlNamespaceManager _ProjNSM;
		XmlNamespaceManager _FilterNSM;
		/// <summary>
		/// Items keyed by Include attribute, case-insensitively; a later item with the same Include
		/// takes the key but stays in _AllProjectFileNodes.
		/// </summary>
		Dictionary<string, VcxprojItemEntry> _NodesByName = new Dictionary<string, VcxprojItemEntry>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Where new filters, new project items and new filter-file items are appended: the first
		/// ItemGroup already holding that kind of element, else a newly appended ItemGroup.
		/// </summary>
		readonly XmlElement _FilterListParent;
		readonly XmlElement _FileListParent;
		readonly XmlElement _FilterItemListParent;
		Dictionary<string, VcxprojFilterEntry> _FiltersByPath = new Dictionary<string, VcxprojFilterEntry>(StringComparer.InvariantCultureIgnoreCase);
		Dictionary<string, VcxprojFilterEntry> _RootFilters = new Dictionary<string, VcxprojFilterEntry>(StringComparer.InvariantCultureIgnoreCase);
		readonly VcxprojFilterEntry _SourcesNode;
		readonly VcxprojFilterEntry _HeadersNode;
		const string Namespace = "http://schemas.microsoft.com/developer/msbuild/2003";
		const string PackagDefinitionGroupLabel = "VisualGDBPackageDefinitions";
		const string PackageSearchElementName = "VisualGDBFindComponents";

		/// <summary>
		/// Every item entry read or created; ApplyAndSave scans this list for removals.
		/// </summary>
		readonly List<VcxprojItemEntry> _AllProjectFileNodes;
		readonly List<VcxprojFilterEntry> _AllFilterNodes;

		public VcxprojEditor(string projectFilePath)
		{
			_AllProjectFileNodes = new List<VcxprojItemEntry>();
			_AllFilterNodes = new List<VcxprojFilterEntry>();

			_FilePath = projectFilePath;
			_ProjDocument = new XmlDocument();
			_ProjDocument.Load(projectFilePath);
			_ProjNSM = new XmlNamespaceManager(_ProjDocument.NameTable);
			_ProjNSM.AddNamespace("x", Namespace);

			// The .filters file is optional; without it no filter structure is read or written and
			// only project items change.
			string filterFilePath = projectFilePath + ".filters";
			if (File.Exists(filterFilePath))
			{
				_FilterDocument = new XmlDocument();
				_FilterDocument.Load(filterFilePath);
				_FilterNSM = new XmlNamespaceManager(_ProjDocument.NameTable);
				_FilterNSM.AddNamespace("x", Namespace);
			}


			//Enumerate project nodes
			var allFileNodes = _ProjDocument.DocumentElement.SelectNodes("x:ItemGroup/*", _ProjNSM);
			// Every ItemGroup child with an Include becomes an entry, not only ClCompile and
			// ClInclude; the parent of the first of those two is where new items go.
			foreach (XmlElement element in allFileNodes)
			{
				string include = element.GetAttribute("Include");
				if (!string.IsNullOrEmpty(include))
				{
					var projFileNode = new VcxprojItemEntry(element);
					_NodesByName[include] = projFileNode;
					_AllProjectFileNodes.Add(projFileNode);
				}

				if (_FileListParent == null)
				{
					if (element.Name == "ClCompile" || element.Name == "ClInclude")
						_FileListParent = element.ParentNode as XmlElement;
				}
			}

			if (_FileListParent == null)
				_FileListParent = _ProjDocument.DocumentElement.AppendChild(_ProjDocument.CreateElement("ItemGroup", Namespace)) as XmlElement;

			//Enumerate filter nodes
			if (_FilterDocument != null)
			{
				var allFilterNodes = _FilterDocument.DocumentElement.SelectNodes("x:ItemGroup/x:Filter", _FilterNSM);
				foreach (XmlElement element in allFilterNodes)
				{
					string include = element.GetAttribute("Include");
					if (!string.IsNullOrEmpty(include))
					{
						// Extensions come from the filter's Extensions child split on ';', or null
						// when that child is absent.
						var filterNode = new VcxprojFilterEntry(include, element, element.SelectSingleNode("x:Extensions", _FilterNSM)?.InnerXml?.Split(';')?.ToList());
						_FiltersByPath[include] = filterNode;
						_AllFilterNodes.Add(filterNode);

						if (_FilterListParent == null)
							_FilterListParent = element.ParentNode as XmlElement;
					}
				}

				if (_FilterListParent == null)
					_FilterListParent = _FilterDocument.DocumentElement.AppendChild(_FilterDocument.CreateElement("ItemGroup", Namespace)) as XmlElement;

				//Create missing filters to keep filter contents in place
				foreach (var node in _FiltersByPath.Values.ToArray())
				{
					int idx = node.Name.LastIndexOf('\\');
					if (idx == -1)
					{
						_RootFilters[node.Name] = node;
						continue;
					}
					string parentPath = node.Name.Substring(0, idx);
					if(!_FiltersByPath.TryGetValue(parentPath, out var parent))
					{
						var fNode = _FilterListParent.AppendChild(_FilterDocument.CreateElement("Filter", Namespace)) as XmlElement;
						fNode.SetAttribute("Include", parentPath);
						fNode.AppendChild(_FilterDocument.CreateElement("UniqueIdentifier", Namespace)).InnerText = "{" + Guid.NewGuid().ToString() + "}";
						_FiltersByPath[parentPath] = parent = new VcxprojFilterEntry(parentPath, fNode, null);
					}

					parent.Children[node.Name.Substring(idx+1)] = node;
				}

				// Links filter-file items to project items by Include. The item gets its
				// MetadataElement, and the filter named in its Filter child lists the item under
				// its file name.
				foreach (XmlElement element in _FilterDocument.DocumentElement.SelectNodes("x:ItemGroup/*", _FilterNSM))
				{
					if (element.Name == "Filter")
						continue;

					string include = element.GetAttribute("Include");
					if (string.IsNullOrEmpty(include) || !_NodesByName.TryGetValue(include, out var ourFile))
						continue;

					ourFile.MetadataElement = element;

					var filterElement = element.SelectSingleNode("x:Filter", _FilterNSM) as XmlElement;
					string filter = filterElement?.InnerText;
					if (string.IsNullOrEmpty(filter) || !_FiltersByPath.TryGetValue(filter, out var folder))
						continue;

					folder.Items[Path.GetFileName(include)] = ourFile;

					if (_FilterItemListParent == null)
						_FilterItemListParent = element.ParentNode as XmlElement;
				}

				if (_FilterItemListParent == null)
					_FilterItemListParent = _FilterDocument.DocumentElement.AppendChild(_FilterDocument.CreateElement("ItemGroup", Namespace)) as XmlElement;

				// Sources and headers filters are picked among all filters, nested ones included,
				// by an exact "cpp" or "hpp" extension entry, else by lower-cased name. Both stay
				// null without a .filters file.
				var filters = _FiltersByPath.Values;
				_SourcesNode = filters.FirstOrDefault(f => f.HasExtension("cpp"));
				if (_SourcesNode == null)
					_SourcesNode = filters.FirstOrDefault(f => f.Name.ToLower() == "source files");

				_HeadersNode = filters.FirstOrDefault(f => f.HasExtension("hpp"));
				if (_HeadersNode == null)
					_HeadersNode = filters.FirstOrDefault(f => f.Name.ToLower() == "header files");
			}
		}

		/// <summary>
		/// Deletion happens only after all three trees are applied, so a file marked removed in one
		/// folder but kept in another survives.
		/// </summary>
		public void ApplyAndSave(ProjectEditContext context)
		{
			AddFiles((FolderEditContext)context.CategorizedFolders.Sources, _SourcesNode);
			AddFiles((FolderEditContext)context.CategorizedFolders.Headers, _HeadersNode);
			AddFiles((FolderEditContext)context.RootFolder, null);

			foreach (var file in _AllProjectFileNodes)
				if (file.IsRemoved && !file.IsKept)
				{
					file.Element.ParentNode.RemoveChild(file.Element);
					file.MetadataElement?.ParentNode?.RemoveChild(file.MetadataElement);
				}

			foreach (var folder in _AllFilterNodes)
				if (folder.IsRemoved)
					folder.Element?.ParentNode?.RemoveChild(folder.Element);


			// Ensures a labeled PropertyGroup before the Microsoft.Cpp.props import and a labeled
			// ImportGroup right after a newly created group, then replaces both groups' children.
			// It throws when a new group is needed but that import is missing.
			if (context._PackageInformation != null)
			{
				var packageInfo = context._PackageInformation.Value;

				var importNode = _ProjDocument.DocumentElement.SelectNodes("x:Import", _ProjNSM).OfType<XmlElement>().FirstOrDefault(_ => _.GetAttribute("Project") == @"$(VCTargetsPath)\Microsoft.Cpp.props");
				var propertyGroup = _ProjDocument.DocumentElement.SelectNodes("x:PropertyGroup", _ProjNSM).OfType<XmlElement>().FirstOrDefault(_ => _.GetAttribute("Label") == PackagDefinitionGroupLabel);
				var importGroup = _ProjDocument.DocumentElement.SelectNodes("x:ImportGroup", _ProjNSM).OfType<XmlElement>().FirstOrDefault(_ => _.GetAttribute("Label") == PackageSearchElementName);

				if (propertyGroup == null)
				{
					if (importNode == null)
						throw new Exception(@"Missing ""<Import Project=""$(VCTargetsPath)\Microsoft.Cpp.props"" />"" node in " + _FilePath);

					propertyGroup = _ProjDocument.CreateElement("PropertyGroup", Namespace);
					propertyGroup.SetAttribute("Label", PackagDefinitionGroupLabel);
					_ProjDocument.DocumentElement.InsertBefore(propertyGroup, importNode);
				}

				if (importGroup == null)
				{
					importGroup = _ProjDocument.CreateElement("ImportGroup", Namespace);
					importGroup.SetAttribute("Label", PackageSearchElementName);

					_ProjDocument.DocumentElement.InsertAfter(importGroup, propertyGroup);
				}

				// Existing children are cleared, so repeated runs leave one import and one set of
				// properties.
				while (importGroup.HasChildNodes)
					importGroup.RemoveChild(importGroup.FirstChild);

				var import = _ProjDocument.CreateElement("Import", Namespace);
				import.SetAttribute("Project", "$(LOCALAPPDATA)\\VisualGDB\\FindComponents.props");
				importGroup.AppendChild(import);

				while (propertyGroup.HasChildNodes)
					propertyGroup.RemoveChild(propertyGroup.FirstChild);

				WritePropertyValue(propertyGroup, "ToolchainID", packageInfo.ToolchainID);
				WritePropertyValue(propertyGroup, "ToolchainVersion", packageInfo.ToolchainVersion);
				WritePropertyValue(propertyGroup, "BSP_ID", packageInfo.BSP_ID);
				WritePropertyValue(propertyGroup, "BSP_VERSION", packageInfo.BSP_VERSION);
				WritePropertyValue(propertyGroup, "InPlaceBSPSubdir", packageInfo.InPlaceBSPSubdir);
				WritePropertyValue(propertyGroup, "RelativeBSPPath", packageInfo.RelativeBSPPath);
			}

			// Project file first, then filters; a declined retry throws before the filters file is
			// saved.
			SaveWithRetry(_ProjDocument.Save, _FilePath);
			if (_FilterDocument != null)
				SaveWithRetry(_FilterDocument.Save, _FilePath + ".filters");

		}

		/// <summary>
		/// Null or empty values add no element, so the group lists only the properties that were
		/// provided.
		/// </summary>
		private void WritePropertyValue(XmlElement element, string name, string value)
		{
			if (DataExtensions.IsNullOrEmpty(value))
				return;

			var e = element.OwnerDocument.CreateElement(name, Namespace);
			e.InnerText = value ?? "";
			element.AppendChild(e);
		}

		/// <summary>
		/// Walks an edit folder together with its filter entry (null meaning no filter). Existing
		/// items are found by EffectivePath across the whole project, not only within that filter.
		/// </summary>
		private void AddFiles(FolderEditContext folder, VcxprojFilterEntry projectNode)
		{
			if (folder == null)
				return;

			// Source extensions map to true, header extensions to false. An extension listed in
			// both ends up as a header because header entries are written second.
			Dictionary<string, bool> extMap = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			foreach (string ext in (ExtensionHost.ServiceLocator.GetSettings().Common.Files.SourceExtensionsToImport ?? "").Split(';'))
				extMap[ext] = true;
			foreach (string ext in (ExtensionHost.ServiceLocator.GetSettings().Common.Files.HeaderExtensionsToImport ?? "").Split(';'))
				extMap[ext] = false;

			if (folder.IsRemoved)
			{
				if(projectNode != null)
					projectNode.MarkRemoved();
				return;
			}

			foreach (var file in folder.Files)
			{
				// An existing item not yet removed is marked removed for a removal entry and kept
				// otherwise; its filter membership is not changed.
				if (_NodesByName.TryGetValue(file.Value.EffectivePath, out var efile) && !efile.IsRemoved)
				{
					if (file.Value.IsRemoval)
						efile.IsRemoved = true;
					else
						efile.IsKept = true;
					continue;
				}

				// A removal for a file that is not in the project is ignored.
				if (file.Value.IsRemoval)
					continue;

				// Example with no explicit type and "c" in the source list: main.c becomes
				// ClCompile. If boot.s is in neither list it becomes ClCompile, libx.a becomes
				// Library, and readme.txt becomes None.
				string type = file.Value.ItemType;
				if (type == null)
				{
					if (extMap.TryGetValue(Path.GetExtension(file.Key).TrimStart('.'), out bool isSource))
						type = isSource ? "ClCompile" : "ClInclude";
					else if (file.Key.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase))
						type = "ClCompile";
					else if(file.Key.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) || file.Key.EndsWith(".lib", StringComparison.InvariantCultureIgnoreCase) || file.Key.EndsWith(".o", StringComparison.InvariantCultureIgnoreCase))
						type = "Library";
					else
						type = "None";
				}

				// efile is non-null here only when it matched an item already marked removed; that
				// element is reused and kept, with its old element name.
				if(efile == null)
					efile = new VcxprojItemEntry(_FileListParent.AppendChild(_ProjDocument.CreateElement(type, Namespace)) as XmlElement);
					
				efile.IsKept = true;
				efile.Element.SetAttribute("Include", file.Value.EffectivePath);
				_AllProjectFileNodes.Add(efile);
				_NodesByName[file.Value.EffectivePath] = efile;

				if(file.Value.AdvancedConfiguration?.Settings != null)
				{
					foreach(ConditionalSetting setting in file.Value.AdvancedConfiguration.Settings)
					{
						string condition = null;
						// A configuration-specific setting gets a Condition comparing
						// "$(Configuration)|$(Platform)" with the configuration name joined to the
						// fixed platform string; a null name means an unconditional setting.
						if (setting.ConfigurationName != null)
							condition = "'$(Configuration)|$(Platform)'=='" + setting.ConfigurationName + "|VisualGDB'";
						// A child with the same name and the same condition (missing treated as
						// empty) is updated in place, so reapplying a setting does not duplicate
						// it.
						var existingNode = efile.Element.ChildNodes.OfType<XmlElement>().Where(_ => _.LocalName == setting.SettingName).FirstOrDefault(_ => (_.GetAttribute("Condition") ?? "") == (condition ?? ""));
						if (existingNode == null)
						{
							existingNode = efile.Element.OwnerDocument.CreateElement(setting.SettingName, Namespace);
							efile.Element.AppendChild(existingNode);
						}
						existingNode.InnerText = setting.SettingValue;
						if (condition != null)
							existingNode.SetAttribute("Condition", condition);
					}
				}
				

				// A filter-file item is added only when a target filter exists; files at the top
				// level get none.
				if (projectNode != null && _FilterDocument != null)
				{
					efile.MetadataElement = _FilterItemListParent.AppendChild(_FilterDocument.CreateElement(type, Namespace)) as XmlElement;
					efile.MetadataElement.SetAttribute("Include", file.Value.EffectivePath);
					efile.MetadataElement.AppendChild(_FilterDocument.CreateElement("Filter", Namespace)).InnerText = projectNode.Name;
				}
			}

			// Items in this filter that the pass did not keep are marked removed; ApplyAndSave
			// still spares any that another folder kept.
			if (folder.IsReplaced && projectNode != null)
			{
				foreach(var file in projectNode.Items.Values)
				{
					if(!file.IsKept)
						file.IsRemoved = true;
				}
			}


			foreach (var kv in folder.Subfolders)
			{
				// A filter already marked removed counts as absent, so a folder added again gets a
				// new Filter element.
				if ((projectNode == null ? _FiltersByPath : projectNode.Children).TryGetValue(kv.Key, out var psubfolder) && psubfolder.IsRemoved)
					psubfolder = null;

				if (kv.Value.IsRemoved)
				{
					psubfolder?.MarkRemoved();
					continue;
				}

				// New filter paths join parent and child with a backslash, so "Source Files" plus
				// "drivers" gives "Source Files\drivers". Without a .filters file psubfolder stays
				// null and the subtree's files get no filter.
				if (_FilterDocument != null && psubfolder == null)
				{
					string filterPath;
					if (projectNode == null)
						filterPath = kv.Key;
					else
						filterPath = projectNode.Name + @"\" + kv.Key;
					
					psubfolder = new VcxprojFilterEntry(filterPath, _FilterListParent.AppendChild(_FilterDocument.CreateElement("Filter", Namespace)) as XmlElement, null);
					psubfolder.Element.SetAttribute("Include", filterPath);
					psubfolder.Element.AppendChild(_FilterDocument.CreateElement("UniqueIdentifier", Namespace)).InnerXml = $"{{{Guid.NewGuid()}}}";
					_AllFilterNodes.Add(psubfolder);
					_FiltersByPath[filterPath] = psubfolder;

					if(projectNode != null)
						projectNode.Children[kv.Key] = psubfolder;
				}

				AddFiles(kv.Value, psubfolder);
			}
		}

		class VcxprojFilterEntry
		{
			public VcxprojFilterEntry(string name, XmlElement element, List<string> extensions)
			{
				Element = element;
				Name = name;
				Extensions = extensions;
			}

			/// <summary>
			/// True only for a whole list entry equal to ext (case-sensitive); false when no
			/// extensions are known.
			/// </summary>
			public bool HasExtension(string ext) => !((Extensions?.IndexOf(ext) ?? -1) == -1);

			public Dictionary<string, VcxprojFilterEntry> Children = new Dictionary<string, VcxprojFilterEntry>(StringComparer.InvariantCultureIgnoreCase);
			public Dictionary<string, VcxprojItemEntry> Items = new Dictionary<string, VcxprojItemEntry>(StringComparer.InvariantCultureIgnoreCase);
			public readonly List<string> Extensions;
			public readonly string Name;

			public readonly XmlElement Element;

			public bool IsRemoved;

			/// <summary>
			/// Marks the whole subtree and its items removed; items kept by another folder are
			/// still spared at save.
			/// </summary>
			public void MarkRemoved()
			{
				IsRemoved = true;

				foreach (var kv in Children.Values)
					kv.MarkRemoved();

				foreach (var kv in Items.Values)
					kv.IsRemoved = true;
			}
		}

		class VcxprojItemEntry
		{
			public XmlElement MetadataElement;
			public bool IsRemoved;
			public bool IsKept;
			public readonly XmlElement Element;

			public VcxprojItemEntry(XmlElement element)
			{
				Element = element;
			}
		}
	}
	
	/// <summary>
	/// Edits a .vcproj as XML, where filters are nested Filter elements under Files and files are
	/// File elements with a RelativePath attribute. The constructor parses the tree recursively;
	/// Apply marks and appends, then removes marked entries and saves.
	/// </summary>
	private class VcprojEditor
	{
		string _FilePath;
		readonly XmlDocument _ProjDocument;
		readonly XmlElement _RootElement;
		readonly VcprojFilterNode _SourcesNode;
		readonly VcprojFilterNode _HeadersNode;
		VcprojFilterNode _RootFilterNode;

		readonly List<VcprojFilterNode> _AllFilterNodes = new List<VcprojFilterNode>();
		readonly List<VcprojFileEntry> _AllProjectFileNodes = new List<VcprojFileEntry>();

		public VcprojEditor(string projectFilePath)
		{
			_FilePath = projectFilePath;
			_ProjDocument = new XmlDocument();
			_ProjDocument.Load(projectFilePath);

			// No namespace manager is used, so Files must be a direct child of the root element in
			// no namespace.
			_RootElement = _ProjDocument.DocumentElement.SelectSingleNode("Files") as XmlElement;
			if (_RootElement == null)
				throw new Exception("Failed to locate the file list node in " + projectFilePath);

			_RootFilterNode = ParseFilters(_RootElement, null);

			var topLevelFilters = _RootFilterNode.Children.Values;
			_SourcesNode = topLevelFilters.FirstOrDefault(f => f.HasExtension("cpp"));
			if (_SourcesNode == null)
				_SourcesNode = topLevelFilters.FirstOrDefault(f => f.Name.ToLower() == "source files");

			_HeadersNode = topLevelFilters.FirstOrDefault(f => f.HasExtension("hpp"));
			if (_HeadersNode == null)
				_HeadersNode = topLevelFilters.FirstOrDefault(f => f.Name.ToLower() == "header files");
		}


		/// <summary>
		/// Files are keyed by RelativePath with a leading ".\" stripped, so ".\src\a.c" is stored
		/// as "src\a.c" to match FileEntry.RelativePath. Nested filters are added to
		/// _AllFilterNodes; the root node is not.
		/// </summary>
		private VcprojFilterNode ParseFilters(XmlElement element, string name)
		{
			var FilesPerModel = element.SelectNodes("File").OfType<XmlElement>();
			var filterAttribute = element.GetAttribute("Filter");
			// GetAttribute returns an empty string when the attribute is missing, so the list then
			// holds one empty entry rather than being null.
			var Filterlist = filterAttribute?.Split(';')?.ToList();

			var filterNodes = new VcprojFilterNode(element, name, Filterlist);

			foreach (var model in FilesPerModel)
			{
				string attribute = model.GetAttribute("RelativePath");
				if (string.IsNullOrEmpty(attribute))
				{
					continue;
				}
				
				string relativepath = attribute;
				if (relativepath.StartsWith(@".\"))
				{
					relativepath = relativepath.Substring(2);
				}
				var exp = new VcprojFileEntry(model);
				_AllProjectFileNodes.Add(exp);
				filterNodes.Files[relativepath] = exp;

			}

			var Elements = element.SelectNodes("Filter").OfType<XmlElement>();

			foreach (var filter in Elements)
			{
				var stringAttribute = filter.GetAttribute("Name");

				if (string.IsNullOrEmpty(stringAttribute))
				{
					continue;
				}

				var parseFilters = ParseFilters(filter, stringAttribute);
				
				_AllFilterNodes.Add(parseFilters);
				filterNodes.Children[stringAttribute] = parseFilters;

			}
			return filterNodes;
		}

		public void Apply(ProjectEditContext context)
		{
			// A missing sources or headers filter falls back to the root node, so those files land
			// at the top level.
			AddFiles((FolderEditContext)context.CategorizedFolders.Sources, _SourcesNode ?? _RootFilterNode);
			AddFiles((FolderEditContext)context.CategorizedFolders.Headers, _HeadersNode ?? _RootFilterNode);
			AddFiles((FolderEditContext)context.RootFolder, _RootFilterNode);

			foreach (var file in _AllProjectFileNodes)
				if (file.IsRemoved && !file.IsKept)
					file.Element.ParentNode.RemoveChild(file.Element);

			foreach (var folder in _AllFilterNodes)
				if (folder.IsRemoved)
					folder.Element?.ParentNode?.RemoveChild(folder.Element);

			SaveWithRetry(_ProjDocument.Save, _FilePath);
		}

		private void AddFiles(FolderEditContext folder, VcprojFilterNode projectNode)
		{
			if (folder == null)
				return;

			Dictionary<string, bool> extMap = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			foreach (string ext in (ExtensionHost.ServiceLocator.GetSettings().Common.Files.SourceExtensionsToImport ?? "").Split(';'))
				extMap[ext] = true;
			foreach (string ext in (ExtensionHost.ServiceLocator.GetSettings().Common.Files.HeaderExtensionsToImport ?? "").Split(';'))
				extMap[ext] = false;

			if (folder.IsRemoved)
			{
				projectNode.MarkRemoved();
				return;
			}

			foreach (var file in folder.Files)
			{
				// Lookup is only within this filter, by relative path, unlike the vcxproj editor's
				// project-wide search.
				if (projectNode.Files.TryGetValue(file.Value.RelativePath, out var efile) && !efile.IsRemoved)
				{
					if (file.Value.IsRemoval)
						efile.IsRemoved = true;
					else
						efile.IsKept = true;
					continue;
				}

				if (file.Value.IsRemoval)
					continue;

				if (efile == null)
					efile = new VcprojFileEntry(projectNode.Element.AppendChild(_ProjDocument.CreateElement("File")) as XmlElement);

				efile.IsKept = true;
				// Written in dotted form, for example ".\src\a.c", while the dictionary key stays
				// without the prefix.
				efile.Element.SetAttribute("RelativePath", file.Value.DotRelativePath);
				_AllProjectFileNodes.Add(efile);
				projectNode.Files[file.Value.RelativePath] = efile;
			}

			if (folder.IsReplaced)
			{
				foreach (var file in projectNode.Files.Values)
				{
					if (!file.IsKept)
						file.IsRemoved = true;
				}
			}


			foreach (var kv in folder.Subfolders)
			{
				if (projectNode.Children.TryGetValue(kv.Key, out var psubfolder) && psubfolder.IsRemoved)
					psubfolder = null;

				if (kv.Value.IsRemoved)
				{
					psubfolder?.MarkRemoved();
					continue;
				}

				if (psubfolder == null)
				{
					// New filters get only a Name attribute, with no extension list.
					psubfolder = new VcprojFilterNode(projectNode.Element.AppendChild(_ProjDocument.CreateElement("Filter")) as XmlElement, kv.Key, null);
					psubfolder.Element.SetAttribute("Name", kv.Key);

					_AllFilterNodes.Add(psubfolder);
					projectNode.Children[kv.Key] = psubfolder;
				}

				AddFiles(kv.Value, psubfolder);
			}
		}

		class VcprojFilterNode
		{
			public XmlElement Element;
			public bool IsRemoved;
			public readonly List<string> Extensions;
			public readonly string Name;

			public bool HasExtension(string ext) => !((Extensions?.IndexOf(ext) ?? -1) == -1);

			public Dictionary<string, VcprojFilterNode> Children = new Dictionary<string, VcprojFilterNode>(StringComparer.InvariantCultureIgnoreCase);
			public Dictionary<string, VcprojFileEntry> Files = new Dictionary<string, VcprojFileEntry>(StringComparer.InvariantCultureIgnoreCase);

			public VcprojFilterNode(XmlElement element, string name, List<string> extensions)
			{
				Name = name;
				Element = element;
				Extensions = extensions;
			}

			public void MarkRemoved()
			{
				IsRemoved = true;

				foreach (var kv in Children.Values)
					kv.MarkRemoved();

				foreach (var kv in Files.Values)
					kv.IsRemoved = true;
			}
		}

		class VcprojFileEntry
		{
			public bool IsRemoved;
			public XmlElement Element;
			internal bool IsKept;

			public VcprojFileEntry(XmlElement element)
			{
				Element = element;
			}
		}
	}

}
