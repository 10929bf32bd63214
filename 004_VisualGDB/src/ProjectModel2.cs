/*
 * Builds one in-memory model of CMake projects and targets from either the server-mode code model
 * or the file-API code model, turning both into the same TargetBase and BuildConfig shapes. Each
 * constructor first creates the CMakeConfig objects, whose constructors build every ProjectTarget
 * with its sources, compile groups, outputs and backtraces. Only after that does it call
 * AssignTargetsAndFiles, which can hide duplicate targets, resolves linker library arguments to
 * targets by output path, adds implicit object-library links and can sort. Targets is recomputed
 * from Projects on every use, so it follows later filtering or sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using static Dravidor.ProjectSystems.CMake.Session.CMakeServerMessage.Reply;
using ZalmeZa;
using System.IO;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDB.Core.CMakeClient;
using VisualGDB.Backend.Subsystems.Build.CMake;
using MeldeTia;
using System.Collections.Concurrent;


public partial class ProjectModel2 : IIdentifiable
{
	public string UniqueID => "root";

	/// <summary>
	/// Set by the constructor that was used: ServerAPIv1 for the server-mode model and FileAPI for
	/// the file-API model.
	/// </summary>
	public readonly UsageKind Status;

	private CMakeConfig[] _projects;
	public CMakeConfig[] Projects
	{
		get => _projects;
		private set => _projects = value;
	}

	/// <summary>
	/// Only the file-API constructor sets this, by copying the load error of its code model; it
	/// stays null for the server-mode model.
	/// </summary>
	public readonly Exception LoadError;

	/// <summary>
	/// Lazy flattening of every project's target array, evaluated again on each enumeration, so it
	/// reflects whatever Projects holds at that moment.
	/// </summary>
	public IEnumerable<ProjectTarget> Targets => Projects.SelectMany(p => p.Targets);

	public ProjectModel2(CMakeServerCodeModel codeModel, GenerationOptions parameters)
	{
		// Server-mode input: the projects of every configuration are flattened into one array, and
		// CreateConfig builds the targets of each.
		Projects = codeModel.configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()).Select(CreateConfig).ToArray();
		AssignTargetsAndFiles(parameters);
		Status = UsageKind.ServerAPIv1;
	}

	public ProjectModel2(CodeModel codeModel, GenerationOptions parameters)
	{
		// File-API input: each project is built together with its configuration, because target
		// indexes are resolved against that configuration's loaded targets.
		Projects = codeModel.configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull().Select(p => new CMakeConfig(this, codeModel, p, c))).ToArray();

		AssignTargetsAndFiles(parameters);
		Status = UsageKind.FileAPI;
		LoadError = codeModel.LoadError;
	}

	/// <summary>
	/// Must run after Projects and their targets exist, because it reads FullPath, RawModel.link
	/// and BuildData from every target. It hides before it builds the path map, so hidden targets
	/// never become link targets.
	/// </summary>
	private void AssignTargetsAndFiles(GenerationOptions parameters)
	{
		var hideMode = parameters.RedundantTargetHideMode;

		// Maps a normalized full output path to the target that produces it; link arguments are
		// resolved against these keys.
		var map = new Dictionary<string, ProjectTarget>();

		if (hideMode != CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide)
		{
			// Groups targets that share a FullPath and ranks them by the length of their project's
			// source directory. For example, with projects at /p and /p/sub,
			// HideInnerProjectTargets keeps the /p target and the other mode keeps the /p/sub one.
			foreach (var g in Targets.GroupBy(t => t.FullPath).Where(t => t.Count() > 1))
			{
				var rg = g.OrderBy(t => t.Project?.SourceDirectory?.Length ?? 0).ToArray();
				if (hideMode == CMakeBuildSubsystemSettings.RedundantTargetHideMode.HideInnerProjectTargets)
					foreach (var x in rg.Skip(1))	//Keep the shortest path
						x.IsHidden = true;
				else
					foreach (var x in rg.Take(rg.Length - 1))	//Keep the longest path
						x.IsHidden = true;
			}
			// Hidden targets are removed from their projects, and a project left with no targets
			// is dropped, which also shrinks Targets.
			foreach (var prj in Projects)
				prj.Targets = prj.Targets.Where(t => !t.IsHidden).ToArray();
			Projects = Projects.Where(p => p.Targets.Length > 0).ToArray();
		}

		var autoRenameMap = new Dictionary<string, ProjectTarget>();

		// When two targets normalize to the same path, the later one overwrites the earlier in the
		// map; this can only happen when DoNotHide is chosen.
		foreach (var t in Targets)
		{
			if (t.FullPath != null)
				map[PathUtil2.NormalizePath(t.FullPath.Replace('\\', '/'))] = t;

			// Outputs of object libraries are indexed by full text so that any other target
			// listing one of those files as a source can be linked to the library implicitly.
			if (t.RawModel.type == "OBJECT_LIBRARY")
			{
				if (t.Outputs?.Outputs != null)
					foreach (var a in t.Outputs.Outputs)
						autoRenameMap[a.File.FullText] = t;
			}
		}

		// Cleared for each target so that a target is listed at most once among that owner's
		// dependencies, explicit or implicit.
		var visited = new HashSet<ProjectTarget>();

		foreach (var target in Targets)
		{
			target.Links = new CMakeSource(target);
			// Only fragments with the libraries role are read; for server-mode targets
			// CreateTargetBase puts linkLibraries under that role.
			var refs = target.RawModel.link.commandFragments?.Where(f => f.role == "libraries").Select(f => f.fragment);
			visited.Clear();

			// Each fragment is split into shell-style arguments, and backslashes become forward
			// slashes so the arguments match the map keys.
			foreach(var rf in refs.EnsureNotNull())
				foreach (var item in KeyValueSplitter.SplitArguments(rf).Select(s => s.Replace('\\', '/')))
				{
					string localPath;
					// Relative arguments are taken against the target's build directory, so
					// lib/foo.a in /b/t becomes /b/t/lib/foo.a.
					if (PathUtil2.IsRelative(item))
						localPath = PathUtil2.NormalizePath(target.BuildDirectory + "/" + item);
					else
						localPath = PathUtil2.NormalizePath(item);

					var key = localPath;
					var resolved = map.GetOrDefault(key);
					// An import-library object path such as /b/libx.dll-implib.o falls back to
					// /b/libx.dll.
					if (resolved == null && key.EndsWith("-implib.o"))
						resolved = map.GetOrDefault(key.Substring(0, key.Length - "-implib.o".Length));

					if (resolved == null)
					{
						// Strips one extension at a time, but only from the last path segment. For
						// example, /b/libfoo.so.1.2 tries /b/libfoo.so.1, then /b/libfoo.so, then
						// /b/libfoo. If nothing matches, key is left as the shortest form that was
						// tried.
						var rs = key.LastIndexOf('/');
						if (rs != -1)
						{
							int ext;
							while ((ext = key.LastIndexOf('.')) > rs)
							{
								key = key.Substring(0, ext);
								resolved = map.GetOrDefault(key);
								if (resolved != null)
									break;
							}
						}

						// A path that resolved only by stripping extensions is recorded on the
						// found target. One that never resolved is recorded on the owner, where
						// link_libraries later reads it as a prebuilt library.
						if (resolved != null)
							(resolved.MergedPaths ?? (resolved.MergedPaths = new HashSet<string>())).Add(localPath);
						else
							(target.UnresolvedPaths ?? (target.UnresolvedPaths = new HashSet<string>())).Add(localPath);
					}

					if (resolved == null || visited.Contains(resolved))
						continue;
					visited.Add(resolved);
					// Key holds the map key that matched, which may be shorter than the argument.
					// RawReference keeps the argument as it was written.
					target.Links.Dependencies.Add(new ReferenceEntry { Target = resolved, Key = key, Owner = target, RawReference = item });
				}

			// A source file that is the output of an object library is pointed at that library and
			// adds an implicit dependency, unless the library was already linked.
			if (autoRenameMap.Count > 0 && !target.BuildData.Sources.IsNullOrEmpty())
			{
				foreach (var src in target.BuildData.Sources)
				{
					if (autoRenameMap.TryGetValue(src.File.FullText, out var mapped))
					{
						src.Target = mapped;
						if (visited.Contains(mapped))
							continue;
						visited.Add(mapped);
						target.Links.Dependencies.Add(new ReferenceEntry {Target = mapped, IsImplicit = true});
					}
				}
			}
		}

		// Projects are sorted by name and targets by raw name, with null treated as an empty
		// string.
		if (parameters.SortTargets)
		{
			Projects = Projects.OrderBy(p => p.Name ?? "").ToArray();
			foreach (var prj in Projects)
				if (prj.Targets != null)
					prj.Targets = prj.Targets.OrderBy(p => p.RawModel.name ?? "").ToArray();
		}
	}

	/// <summary>
	/// Method-group adapter used by the server-mode constructor's Select.
	/// </summary>
	private CMakeConfig CreateConfig(CMakeServerCodeModel.Project a)
	{
		return new CMakeConfig(this, a);
	}


	/// <summary>
	/// The node that holds a target's resolved dependencies; AssignTargetsAndFiles creates a new
	/// one for each target on every run.
	/// </summary>
	public class CMakeSource : IIdentifiable
	{
		public readonly ProjectTarget Owner;
		public List<ReferenceEntry> Dependencies = new List<ReferenceEntry>();

		public CMakeSource(ProjectTarget a)
		{
			Owner = a; 
		}

		public string UniqueID => "<reflist>";
	}

	/// <summary>
	/// One build artifact. MatchesName is true when its resolved path equals the normalized name
	/// the target is given on disk.
	/// </summary>
	public class OutputFile : IIdentifiable
	{
		public readonly ComponentEntry File;
		public readonly bool MatchesName;

		public OutputFile(ComponentEntry file, string fileName)
		{
			File = file;
			MatchesName = file.Path == PathUtil2.NormalizePath(fileName);
		}

		public string UniqueID => File.FullText;
	}

	public class OutputList : IIdentifiable
	{
		public ProjectTarget Target;
		public OutputFile[] Outputs;

		public string UniqueID => "<outputlist>";

		/// <summary>
		/// True when at least one output path differs from the target's on-disk name.
		/// ProjectTarget.Children shows the output list only in that case.
		/// </summary>
		public bool HasPrimaryOutput => Outputs?.FirstOrDefault(o => !o.MatchesName) != null;
	}

	public struct BuildConfig
	{
		public readonly OutputFile[] Artifacts;
		public CMakeSourceFile[] Sources;
		public CompileGroupInfo[] CompileGroups;
		public SourceGroupInfo[] SourceGroups;

		/// <summary>
		/// Server-mode conversion: each file group that has sources becomes one compile group, and
		/// its compile flags become a single fragment, empty when null. Sources are resolved
		/// against the target's source directory and added to that group's list. Server mode has no
		/// source groups, so SourceGroups stays null.
		/// </summary>
		public BuildConfig(CMakeServerCodeModel.Target rawTarget)
		{
			var srcRoot = new FolderInfo(rawTarget.sourceDirectory, PathKind.Directory);
			Artifacts = rawTarget.artifacts?.Distinct().ArraySelect(a => new OutputFile(srcRoot.Resolve(a), rawTarget.fullName));
			var sgs = new List<CMakeSourceFile>();
			var cgs = new List<CompileGroupInfo>();

			var srcLoc = new FolderInfo(rawTarget.sourceDirectory, PathKind.Directory);

			foreach (var g in rawTarget.fileGroups.EnsureNotNull())
			{
				if (!g.sources.IsNullOrEmpty())
				{
					var cg = new TargetBase.CompileGroupBase
					{
						language = g.language,
						includes = g.includePath?.ArraySelect(p => new TargetBase.CompileGroupBase.Include { isSystem = p.isSystem, path = p.path }),
						defines = g.defines?.ArraySelect(f => new TargetBase.CompileGroupBase.Define { define = f }),
						compileCommandFragments = new[]
						{
							new TargetBase.CommandFragment { fragment = g.compileFlags ?? "" },
						},
					};

					var cgo = new CompileGroupInfo(cg);
					cgs.Add(cgo);

					foreach (var s in g.sources.EnsureNotNull())
					{
						// Empty source names are skipped, so Sources holds only the resolved
						// files.
						if (s.IsNullOrEmpty())
							continue;

						sgs.Add(new CMakeSourceFile(srcLoc.Resolve(s), null, cgo, false, true));
					}
				}
			}

			CompileGroups = cgs.ToArray();
			SourceGroups = null;
			Sources = sgs.ToArray();
		}

		/// <summary>
		/// File-API conversion. Artifacts are resolved against the build directory, while sources
		/// are resolved against the source root and then made relative to projectRoot.
		/// </summary>
		public BuildConfig(Target target, CodeModel.CodeModelPaths paths, string projectRoot)
		{
			var buildLoc = new FolderInfo(paths.build, PathKind.Directory);

			Artifacts = target.artifacts?.Distinct().ArraySelect(a => new OutputFile(buildLoc.Resolve(a.path), target.nameOnDisk));

			SourceGroups = target.sourceGroups.EnsureNotNull().ArraySelect(g => new SourceGroupInfo(g));
			CompileGroups = target.compileGroups.EnsureNotNull().ArraySelect(g => new CompileGroupInfo(g));
			
			// Sized to target.sources so that index i matches source i; an entry whose path is
			// empty is left null.
			Sources = new CMakeSourceFile[target.sources?.Length ?? 0];
			var srcLoc = new FolderInfo(paths.source, PathKind.Directory);
			var build = new FolderInfo(projectRoot, PathKind.Directory);

			if (target.sources != null)
			for (int i = 0; i < target.sources.Length; i++)
			{
				if (target.sources[i].path.IsNullOrEmpty())
					continue;
				var src = srcLoc.Resolve(target.sources[i].path);
				var s = target.sources[i];
				// -1 is passed when the source has no compile group index. The file registers
				// itself in the source group and compile group it gets.
				Sources[i] = new CMakeSourceFile(src.MakeRelativePathTo(build), SourceGroups.TryGet(s.sourceGroupIndex), CompileGroups.TryGet(s.compileGroupIndex ?? -1), s.isGenerated, true);
			}
		}

		


		public class CMakeSourceFile
		{
			public ComponentEntry File;

			public SourceGroupInfo Group;

			public CompileGroupInfo CompileGroup;

			public readonly bool IsGenerated;

			/// <summary>
			/// Excluded from the build (HEADER_FILE_ONLY) by an edit that the next load of the
			/// model has not reported yet.
			/// </summary>
			public bool IsExcluded;

			public bool? Tag;

			public ProjectTarget Target;

			public object Data;

			public int Index;

			/// <summary>
			/// When registerInGroup is true, the file appends itself to the Sources list of each
			/// non-null group, so the groups hold back-references to their files.
			/// </summary>
			public CMakeSourceFile(ComponentEntry file, SourceGroupInfo group, CompileGroupInfo compileGroup, bool isGenerated, bool registerInGroup)
			{
				File = file;
				Group = group;
				CompileGroup = compileGroup;
				IsGenerated = isGenerated;
				if (registerInGroup)
				{
					Group?.Sources.Add(this);
					CompileGroup?.Sources.Add(this);
				}
			}

			public override string ToString()
			{
				// A file whose File has been cleared prints as (deleted).
				return File?.ToString() ?? "(deleted)";
			}
		}

		public class SourceGroupInfo
		{
			public readonly TargetBase.SourceGroup Group;
			public List<CMakeSourceFile> Sources = new List<CMakeSourceFile>();

			public SourceGroupInfo(TargetBase.SourceGroup rawModel) => this.Group = rawModel;
		}

		public class CompileGroupInfo
		{
			public readonly TargetBase.CompileGroupBase Group;
			public List<CMakeSourceFile> Sources = new List<CMakeSourceFile>();

			public CompileGroupInfo(TargetBase.CompileGroupBase rawCompileGroup)
			{
				// A compile group needs its raw model; null is rejected at once.
				Group = rawCompileGroup ?? throw new ArgumentNullException(nameof(rawCompileGroup));
			}
		}
	}

	/// <summary>
	/// One link from Owner to Target. IsImplicit marks the object-library links that come from
	/// source files and not from linker arguments; those entries have no Key.
	/// </summary>
	public class ReferenceEntry : IIdentifiable
	{
		public ProjectTarget Owner;
		public ProjectTarget Target;
		public string Key;
		public string RawReference;
		public bool IsImplicit;
		public string TargetName => Target?.RawModel.name;
		public string UniqueID => "ref:" + Key;
		public override string ToString()
		{
			return Owner?.RawModel?.id + " => " + Target?.RawModel?.id;
		}
	}

	public struct BacktraceLocation
	{
		public string FilePath;
		public int LineNumber;

		public BacktraceLocation(Dravidor.PropertyEngine.TargetBacktraceEntry btEntry)
		{
			// The file path is normalized so that equal locations compare and print alike.
			FilePath = PathUtil2.NormalizePath(btEntry.RawFilePath);
			LineNumber = btEntry.LineNumber;
		}

		public override string ToString()
		{
			return $"{FilePath}:{LineNumber}";
		}
	}

	public enum LocationKind
	{
		Source = 0,
		Build = 1,
		Install = 2,
		Generated = 3,
	}

	public struct ProjectLocation
	{
		public LocationKind Kind;
		public string Path;
		public string Label;
		public string[] Parts;

		/// <summary>
		/// A struct constructor has to assign every field, so Label and Parts are set to null here.
		/// Backslashes in the path are turned into forward slashes.
		/// </summary>
		public ProjectLocation(LocationKind kind, string path)
		{
			Kind = kind;
			Path = path?.Replace('\\', '/');
			Label = null;
			Parts = null;
		}
	}

	public class LocationCollection
	{
		public List<ProjectLocation> Entries = new List<ProjectLocation>();
	}

	public class ProjectTarget : IPathProvider, IIdentifiable, BuildTarget, IItemOwner, IFolderItem, IOrderedItem
	{
		public readonly TargetBase RawModel;

		public readonly string SourceDirectory;

		public readonly string BuildDirectory;

		/// <summary>
		/// Extra paths that resolved to this target only after extensions were stripped; null until
		/// such a path is found.
		/// </summary>
		public HashSet<string> MergedPaths;

		/// <summary>
		/// Linker arguments of this target that resolved to no target; null until one is found.
		/// </summary>
		public HashSet<string> UnresolvedPaths;

		/// <summary>
		/// Taken from the first non-PDB artifact; when it is set, it overrides the computed
		/// FullPath.
		/// </summary>
		public string OutputPath;

		public CMakeSource Links;

		public readonly OutputList Outputs;

		public ZalmeZa.CodeModel.VirtualFolderObject VirtualFolder;

		public readonly CMakeConfig Project;

		/// <summary>
		/// Set by AssignTargetsAndFiles for all but one of a group of targets that share a
		/// FullPath.
		/// </summary>
		public bool IsHidden;

		public BuildTools.BuildRuleInfo BuildRule;

		/// <summary>
		/// The edits of the target's source groups made since the build last reported it.
		/// </summary>
		public ModificationList Modifications;

		public readonly BacktraceStatement[] Statements;

		public readonly Dravidor.PropertyEngine.TargetBacktraceEntry[] BacktraceEntries;

		public BuildConfig BuildData;

		public ItemData ExternalOwner;

		public LocationCollection Locations;
		/// <summary>
		/// What the project system keeps on the target between model updates (such as HostState).
		/// </summary>
		public object State;

		/// <summary>
		/// Combines the on-disk name, or the logical name when there is none, with the build
		/// directory.
		/// </summary>
		public string UniqueID => "target:" + (RawModel.nameOnDisk ?? RawModel.name) + ":" + BuildDirectory;

		public string ExtendedId => "target:" + Project?.Name + ":" + Project.SourceDirectory + ":" + RawModel.nameOnDisk + ":" + BuildDirectory;

		/// <summary>
		/// This is the value AssignTargetsAndFiles groups duplicates by and uses as the map key for
		/// link resolution. Without OutputPath it is the build directory plus the on-disk name, for
		/// example /b/t/app.
		/// </summary>
		public string FullPath => OutputPath ?? (BuildDirectory + "/" + (RawModel.nameOnDisk ?? RawModel.name));

		public ComponentEntry[] OutputDirectories { get; set; }

		public ResourceDirectory[] ResourceDirectories { get; set; }

		public ComponentEntry ArtifactDirectory { get; set; }

		public DebugOnlyTarget DebugTarget { get; set; }

		/// <summary>
		/// The header files that header discovery found for the target (the build lists only the
		/// files it compiles).
		/// </summary>
		public ComponentEntry[] ComponentEntries { get; set; }

		/// <summary>
		/// Leaves out generated files and files whose File has been cleared.
		/// </summary>
		public IEnumerable<BuildConfig.CMakeSourceFile> ActiveSourceFiles => BuildData.Sources.EnsureNotNull().Where(s => s.File != null && !s.IsGenerated);

		public IEnumerable<ComponentEntry> SourceFilePaths => ActiveSourceFiles.Select(s => s.File);

		public IEnumerable<IIdentifiable> Children
		{
			get
			{
				// A target with a debug-only target shows no children.
				if (DebugTarget != null)
					return new IIdentifiable[0];

				// Links is always included. Outputs is included only for a target that is not an
				// object library and that has an output differing from its name.
				var children = new IIdentifiable[]
				{
					Links,
					RawModel.type != "OBJECT_LIBRARY" && (Outputs?.HasPrimaryOutput ?? false) ? Outputs : null,
				};
				return children.Where(c => c != null);
			}
		}

		/// <summary>
		/// The line comes from the attached external owner when that owner implements IOrderedItem;
		/// otherwise it is null.
		/// </summary>
		public int? Line => ((object)ExternalOwner as IOrderedItem)?.Line;

		private ProjectTarget(CMakeConfig prj, TargetBase rawTarget, BuildConfig buildData)
		{
			Project = prj;
			RawModel = rawTarget;
			BuildData = buildData;
			// The target's own relative paths are combined with the project's paths, with "." used
			// when absent, and the results are normalized.
			SourceDirectory = PathUtil2.NormalizePath(PathUtil2.Combine(prj.Paths.source, rawTarget.paths.source ?? "."));
			BuildDirectory = PathUtil2.NormalizePath(PathUtil2.Combine(prj.Paths.build, rawTarget.paths.build ?? "."));

			// PDB files are left out of the outputs. The first remaining output becomes OutputPath
			// and therefore the target's FullPath.
			if (BuildData.Artifacts != null)
			{
				Outputs = new OutputList
				{
					Target = this,
					Outputs = BuildData.Artifacts.ArrayWhere(o => o.File == null || !(o.File.FileName?.EndsWith(".pdb", StringComparison.InvariantCultureIgnoreCase) ?? false)),
				};

				if (Outputs.Outputs.Length != 0)
					OutputPath = Outputs.Outputs[0].File.FullText;
			}
		}

		/// <summary>
		/// The target's source directory is passed as projectRoot, so file-API source paths end up
		/// relative to that directory.
		/// </summary>
		public ProjectTarget(CMakeConfig prj, Target target) : this(prj, target, new BuildConfig(target, prj.Paths, PathUtil2.NormalizePath(PathUtil2.Combine(prj.Paths.source, target.paths.source ?? "."))))
		{
			BacktraceEntries = BuildBacktrace(RawModel.backtrace);

			// Keyed by backtrace node, so several fragments from one CMake command give one
			// statement; a later kind overwrites an earlier one, and link fragments come last.
			var statements = new Dictionary<int, BacktraceStatement>();
			foreach (var cg in target.compileGroups.EnsureNotNull())
			{
				foreach (var frag in (cg.traceableCompileCommandFragments ?? cg.compileCommandFragments).EnsureNotNull())
					statements[frag.backtrace] = new BacktraceStatement { Backtrace = frag.backtrace, StatementName = "target_compile_options" };
				foreach (var define in cg.defines.EnsureNotNull())
					statements[define.backtrace] = new BacktraceStatement { Backtrace = define.backtrace, StatementName = "target_compile_definitions" };
				foreach (var include in cg.includes.EnsureNotNull())
					statements[include.backtrace] = new BacktraceStatement { Backtrace = include.backtrace, StatementName = "target_include_directories" };
			}

			foreach (var frag in target.link.traceableCommandFragments.EnsureNotNull())
				statements[frag.backtrace] = new BacktraceStatement { Backtrace = frag.backtrace, StatementName = "target_link_libraries" };

			// Node 0 means no backtrace, so those entries are dropped.
			Statements = statements.Values.Where(s => s.Backtrace != 0).ToArray();
			// Statements is an array of structs, so it is written through the index. A foreach
			// loop would change only a copy. The command name from the graph replaces the guessed
			// name when one exists.
			for (int i = 0; i < Statements.Length; i++)
			{
				var name = ExpandBacktrace(Statements[i].Backtrace).StatementName;
				if (name != null)
					Statements[i].StatementName = name;
			}
		}

		ComponentEntry IPathProvider.Location => ArtifactDirectory;

		string IFolderItem.Item => UniqueID;

		public override string ToString() => FullPath;

		/// <summary>
		/// Server-mode targets have no backtrace graph, so one is built from the cross-reference
		/// chains. The graph is stored before BuildBacktrace reads it.
		/// </summary>
		public ProjectTarget(CMakeConfig prj, CMakeServerCodeModel.Target target) : this(prj, prj.CreateTargetBase(target), new BuildConfig(target))
		{
			var builder = new BacktraceGraphBuilder();
			RawModel.backtrace = builder.AddChain(target.crossReferences?.backtrace);
			Statements = target.crossReferences?.relatedStatements?.ArraySelect(a => new BacktraceStatement { StatementName = a.statementType, Backtrace = builder.AddChain(a.backtrace) });
			RawModel.backtraceGraph = builder.ToGraph();
			BacktraceEntries = BuildBacktrace(RawModel.backtrace);
		}

		/// <summary>
		/// Walks parent links from stackTop and stops at the sentinel node 0, at an index out of
		/// range, or at a node already seen. For example, if node 3 has parent 1 and node 1 has
		/// parent 0, the result is the entries for nodes 3 and 1. The result is null when the graph
		/// has no nodes.
		/// </summary>
		public Dravidor.PropertyEngine.TargetBacktraceEntry[] BuildBacktrace(int stackTop)
		{
			if (RawModel.backtraceGraph.nodes == null)
				return null;

			var res = new List<Dravidor.PropertyEngine.TargetBacktraceEntry>();
			var visited = new HashSet<int>();

			for (int n = stackTop; n >= 0 && n < RawModel.backtraceGraph.nodes.Length; n = RawModel.backtraceGraph.nodes[n].parent)
			{
				if (visited.Contains(n) || n == 0)
					break;
				visited.Add(n);
				res.Add(RawModel.backtraceGraph.ExpandNode(n, Project.Paths.source));
			}

			return res.ToArray();
		}

		public Dravidor.PropertyEngine.TargetBacktraceEntry ExpandBacktrace(int nodeIndex)
		{
			return RawModel.backtraceGraph.ExpandNode(nodeIndex, Project.Paths.source);
		}

		/// <summary>
		/// Builds a file-API-style backtrace graph. Node 0 is a default sentinel, so 0 can mean "no
		/// backtrace". Each node gets its own file and command slot at the same index.
		/// </summary>
		private class BacktraceGraphBuilder
		{
			private List<string> _files = new List<string>();
			private List<string> _commands = new List<string>();
			private List<TargetBase.BacktraceGraph.Node> _nodes = new List<TargetBase.BacktraceGraph.Node> { default(TargetBase.BacktraceGraph.Node) };

			/// <summary>
			/// Adds entries from last to first, each one the parent of the next, and returns the
			/// node of entries[0]. For [A, B, C], C's parent is 0, B's is C and A's is B, and A's
			/// index is returned.
			/// </summary>
			public int AddChain(CMakeServerCodeModel.BacktraceEntry[] entries)
			{
				if (entries.IsNullOrEmpty())
					return 0;

				int parent = 0;
				for (int i = entries.Length - 1; i >= 0; i--)
					parent = AddNode(entries[i], parent);
				return parent;
			}

			private int AddNode(CMakeServerCodeModel.BacktraceEntry entry, int parent)
			{
				int index = _nodes.Count;
				_nodes.Add(new TargetBase.BacktraceGraph.Node { command = _commands.Count, file = _files.Count, line = entry.lineNumber, parent = parent });
				_files.Add(entry.path);
				_commands.Add(entry.name);
				return index;
			}

			public TargetBase.BacktraceGraph ToGraph()
			{
				return new TargetBase.BacktraceGraph { commands = _commands.ToArray(), files = _files.ToArray(), nodes = _nodes.ToArray() };
			}
		}

		/// <summary>
		/// The kind of CMake command that set a target property, together with the backtrace node
		/// of that command.
		/// </summary>
		public struct BacktraceStatement
		{
			public string StatementName;
			public int Backtrace;

			public override string ToString()
			{
				return StatementName;
			}
		}
	}

	/// <summary>
	/// Data that a project mode attaches to a target of the model (ProjectTarget.ExternalOwner).
	/// </summary>
	public abstract class ItemData
	{
	}

	public class ResourceDirectory : IIdentifiable, IItemOwner
	{
		public ProjectTarget Target;
		public ResourceDirectoryReference Reference;
		public ComponentEntry[] Files;
		public string UniqueIdOverride;

		/// <summary>
		/// Unless overridden, the ID is built from the owning target's ID and the reference's
		/// relative path.
		/// </summary>
		public string UniqueID => UniqueIdOverride ?? ("rdir://" + Target?.UniqueID + "/" + Reference?.RelativePath);
	}

	public class CMakeConfig : IIdentifiable
	{
		public readonly ProjectModel2 Owner;

		public readonly string Name;

		public readonly string BuildDirectory;

		public readonly string SourceDirectory;

		public readonly CodeModel.CodeModelPaths Paths;

		public ProjectTarget[] Targets;

		/// <summary>
		/// Targets placed in a virtual folder are left out.
		/// </summary>
		public ProjectTarget[] VisibleTargets => Targets.EnsureNotNull().Where(t => t.VirtualFolder == null).ToArray();

		public string UniqueID => "prj:" + Name + ":" + BuildDirectory;

		/// <summary>
		/// The library files that the project's targets link and that no target of the model
		/// builds (prebuilt libraries: the linker's libraries fragments that resolved to no
		/// target and name an existing file; flags such as -lc are left out).
		/// </summary>
		public string[] link_libraries => Targets.EnsureNotNull().SelectMany(t => t.UnresolvedPaths.EnsureNotNull()).Where(File.Exists).Distinct().ToArray();

		/// <summary>
		/// Server-mode project. Its targets are built at once from its raw targets, and Paths is
		/// not set here.
		/// </summary>
		public CMakeConfig(ProjectModel2 owner, CMakeServerCodeModel.Project project)
		{
			Owner = owner;
			Name = project.name;
			SourceDirectory = project.sourceDirectory;
			BuildDirectory = project.buildDirectory;
			Targets = project.targets.EnsureNotNull().ArraySelect(Build);
		}

		/// <summary>
		/// Does nothing without a source directory. Otherwise each target's artifact directory
		/// becomes its source directory plus its name, or "(target)" when it has no name.
		/// </summary>
		public void AssignArtifactDirectories()
		{
			if (SourceDirectory == null)
				return;
			var src = new FolderInfo(SourceDirectory, PathKind.Directory);
			foreach (var t in Targets)
				t.ArtifactDirectory = src.Resolve(t.SourceDirectory + "/" + (t.RawModel.name ?? "(target)"));
		}

		/// <summary>
		/// Turns a server-mode target into the file-API shape so that later code reads one model.
		/// The three link fragments (flags, language flags, libraries) are kept only when not null.
		/// </summary>
		public TargetBase CreateTargetBase(CMakeServerCodeModel.Target rawTarget)
		{
			var b = new TargetBase();
			b.name = rawTarget.name;
			b.nameOnDisk = rawTarget.fullName;
			b.type = rawTarget.type;
			b.paths = new TargetBase.Paths {build = rawTarget.buildDirectory, source = rawTarget.sourceDirectory};
			b.link = new TargetBase.LinkInfo
			{
				language = rawTarget.linkerLanguage,
				sysroot = new TargetBase.SysrootInfo { path = rawTarget.sysroot },
				commandFragments = new[]
				{
					new TargetBase.CommandFragment { role = "flags", fragment=rawTarget.linkFlags },
					new TargetBase.CommandFragment { role="flags", fragment = rawTarget.linkLanguageFlags },
					new TargetBase.CommandFragment { role="libraries", fragment = rawTarget.linkLibraries },
				}.ArrayWhere(f => f.fragment != null),
			};
			return b;
		}

		private ProjectTarget Build(CMakeServerCodeModel.Target target)
		{
			return new ProjectTarget(this, target);
		}

		public CMakeConfig(ProjectModel2 owner, CodeModel codeModel, CodeModel.Project project, CodeModel.Configuration config)
		{
			Owner = owner;
			Name = project.name;
			// Takes the project's first directory, or directory 0 when it lists none, and combines
			// its relative source and build paths with the model's roots.
			var dir = config.directories.TryGet(project.directoryIndexes?.FirstOrDefault() ?? 0);
			SourceDirectory = PathUtil2.NormalizePath(PathUtil2.Combine(codeModel.paths.source, dir.source));
			BuildDirectory = PathUtil2.NormalizePath(PathUtil2.Combine(codeModel.paths.build, dir.build));
			Paths = codeModel.paths;
			// Target indexes that resolve to no loaded target are skipped.
			Targets =  project.targetIndexes.EnsureNotNull().Select(i => config.LoadedTargets.TryGet(i)).Where(t => t != null).Select(t => new ProjectTarget(this, t)).ToArray();
		}

	}
}
