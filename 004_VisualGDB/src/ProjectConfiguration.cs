/*
 * Keeps one project configuration's three subsystem objects, built in a chain from the pending
 * settings in Settings, and routes editing, toolchain, IntelliSense and path services through
 * them. The constructor builds the chain, and ApplyProjectEdit commits pending settings, rebuilds
 * the objects in the same order and then clears SharedState. The IntelliSense code turns detected
 * and user include directories, macros and forced includes into one compiler flag list for a
 * CodeSenseProfile, and ApplyCodeSenseFlags layers project-level flags over it. Nested classes
 * provide the configuration's shortcuts, a two-way path transformer and a per-control memory of
 * browsed directories, which RegisterPathServices places into WPF resources.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using Microsoft.Win32;
using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using AutoPathTransformationTypes = Dravidor.GUI.WPF.FilesAndLists.AutoPathTransformationTypes;
using Dravidor.ProjectSystems.CodeModel;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using GardaTec.Terminal;
using ZalmeZa;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Interfaces.Plugins;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;

class ProjectConfiguration:PathSegments
{
	/// <summary>
	/// Pending settings of the three subsystem objects: First feeds the object made by the project
	/// subsystem, Second the one made by the build subsystem, Third the one made by the debug
	/// subsystem. ApplyProjectEdit skips any entry that is null. When the constructor gets a source
	/// configuration with settings, the same instance is shared, so edits made through either
	/// configuration are seen by both.
	/// </summary>
	public readonly ReferenceTriple Settings;
	/// <summary>
	/// Despite its name, this is the object made by ProjectSubsystem.CreateProjectInstance from
	/// Settings.First, and GetSubsystemData returns it for SubsystemKind.Project.
	/// </summary>
	public ITemplateProvider BuildSubsystem => buildSubsystem;
	private ITemplateProvider buildSubsystem;
	/// <summary>
	/// Made by BuildSubsystemInstance.CreateRunner from Settings.Second, and returned by
	/// GetSubsystemData for SubsystemKind.Build. Several methods below test it for null before use.
	/// </summary>
	public BuildSettingsProvider DebugSubsystem => debugSubsystem;
	private BuildSettingsProvider debugSubsystem;
	/// <summary>
	/// Made by DebugSubsystemInstance.CreateDebugInfoProvider from Settings.Third, and returned by
	/// GetSubsystemData for SubsystemKind.Debug.
	/// </summary>
	internal TemplateOptions ToolchainSubsystem => toolchainSubsystem;
	private TemplateOptions toolchainSubsystem;
	public readonly ShortcutList Shortcuts;
	protected virtual CustomBuildSettings DesignSettings => null;
	/// <summary>
	/// The constructor replaces this initial value with the source configuration's cache when one
	/// is given, so configurations created from each other share one cache, and ApplyProjectEdit
	/// clears it for all of them.
	/// </summary>
	public readonly SharedCache SharedState = new SharedCache();
	/// <summary>
	/// Whether an embedded project leaves out the framework configuration files that hold only
	/// default values (the frameworks page shows it).
	/// </summary>
	public bool ExcludeEntireFilesWithDefaultConfiguration => (Configuration.Project as VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)?.ExcludeEntireFilesWithDefaultConfiguration ?? false;

	/// <summary>
	/// c is an optional configuration whose pending settings and shared cache are reused. f asks
	/// for the project's design extension, which is loaded only when the Custom edition check
	/// passes.
	/// </summary>
	public ProjectConfiguration(VisualGDBProjectSettings2 d,ProjectConfiguration c,IDELevelProjectInfoForPropertyEditing e,bool f=false,ActionRunnerBase g=null,ContextFlags a=ContextFlags.Default,AlternateDebuggerSetup b=null)
	:base(d,AppHost.ActionRunner.Connections,g,PathSegments.ContextKind.Configuration,a,e,b)
	{
		// A fresh ReferenceTriple is used when there is no source configuration or its Settings is
		// null.
		if(c==null || c.Settings==null)
			this.Settings=new ReferenceTriple();
		else
			this.Settings=c.Settings;
		SharedState=c?.SharedState??new SharedCache();

		// This stays null unless f is set, the edition check passes and the extension loads. A
		// loading failure is written to output as an error, and construction continues without the
		// extension.
		IVisualGDBDesignExtension visualGDBDesignExtension=null;
		if(f && EditionChecker.IsAvailable(EditionChecker.Edition.Custom,false))
		{
			try
			{
				IVisualGDBExtensionFactory v=LoadExtensionFactory();
				if(v!=null)
					visualGDBDesignExtension=v.CreateDesignExtension(new ExtensionHost(this));
			}
			catch (Exception ex)
			{
				ReportLine("Cannot get project extension factory: "+ex.Message,ZalmeZa.Building.OutputLineType.Error);
			}
		}

		// Settings is already assigned here, so TestFramework, which reads Settings.First, can be
		// evaluated for the project subsystem's preparation.
		ProjectSubsystem.OnPrepare(TestFramework,CurrentSourceDirMapping);
		// The shortcut list receives extension shortcuts only when an extension object was created
		// above.
		Shortcuts=new ShortcutList(d.CustomShortcuts,this,visualGDBDesignExtension);

		// Creation order matters: the build subsystem needs the project one, and the debug
		// subsystem needs both.
		buildSubsystem=ProjectSubsystem.CreateProjectInstance(this,Settings.First);
		debugSubsystem=BuildSubsystemInstance.CreateRunner(this,buildSubsystem,Settings.Second);
		toolchainSubsystem=DebugSubsystemInstance.CreateDebugInfoProvider(this,buildSubsystem,debugSubsystem,Settings.Third);
	}
	/// <summary>
	/// The factory of the project's extension (ProjectSettings.ProjectExtension, an
	/// assembly-qualified type name); null when the project names none. Extension code is loaded only
	/// into an official build (EnsureOfficialVisualGDBBuild throws in any other).
	/// </summary>
	IVisualGDBExtensionFactory LoadExtensionFactory()
	{
		// This is the name of the extension type; an empty or missing name means there is no
		// extension.
		var name= this.ProjectSettings.ProjectExtension;
		if(string.IsNullOrEmpty(name))
			return null;
		EnsureOfficialVisualGDBBuild();
		// Type.GetType with throwOnError set throws when the type cannot be found, the cast throws
		// when the type does not implement the factory interface, and either exception reaches the
		// constructor's catch.
		return (IVisualGDBExtensionFactory)Activator.CreateInstance(Type.GetType(name,true));
	}
	/// <summary>
	/// The configuration handed to its project extension.
	/// </summary>
	class ExtensionHost:IVisualGDBExtensionHost
	{
		/// <summary>
		/// This is the configuration exposed to the extension created for it.
		/// </summary>
		public readonly ProjectConfiguration Configuration;
		public ExtensionHost(ProjectConfiguration a)
		{
			Configuration=a;
		}
	}
	/// <summary>
	/// The project's unit test framework, as its project subsystem selects it (with the pending
	/// project settings, if any); null for none or a subsystem without test frameworks.
	/// </summary>
	public override TestFrameworkSettings TestFramework=>(ProjectSubsystem as ITestFrameworkSource)?.CreateTestFramework(this,Settings.First,null);
	/// <summary>
	/// This applies only to a valid remote build host. Source-cache entries are removed before
	/// AddCacheMapping runs, so each call replaces them instead of adding another set.
	/// </summary>
	public void ApplyRemoteHostSettings()
	{
		if(RemoteHostSettings.IsValid(BuildHost))
		{
			CurrentSourceDirMapping.Directories.RemoveAll(v=>v.Source==VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.SourceCache);
			new SourceMappingContext().AddCacheMapping(BuildHost,CurrentSourceDirMapping);
		}
	}
	/// <summary>
	/// The three lookups take the same kinds: the project subsystem (ProjectSubsystem, the
	/// configuration's BuildSubsystem, ProjectSubsystemPlugin), the build subsystem
	/// (BuildSubsystemInstance, DebugSubsystem, BuildSubsystemPlugin) and the debug subsystem
	/// (DebugSubsystemInstance, ToolchainSubsystem, DebugSubsystemPlugin). Any other kind throws.
	/// </summary>
	public INodeProcessor GetSubsystem(SubsystemKind a)
	{
		switch (a)
		{
		case SubsystemKind.Build:
			return BuildSubsystemInstance;
		case SubsystemKind.Debug:
			return DebugSubsystemInstance;
		case SubsystemKind.Project:
			return ProjectSubsystem;
		default:
			throw new ArgumentException("Invalid subsystem type!");
		}
	}
	/// <summary>
	/// The fields are returned as they stand, so a subsystem object that was never created comes
	/// back as null.
	/// </summary>
	public IBuildSettingsProvider GetSubsystemData(SubsystemKind a)
	{
		switch (a)
		{
		case SubsystemKind.Build:
			return debugSubsystem;
		case SubsystemKind.Debug:
			return toolchainSubsystem;
		case SubsystemKind.Project:
			return buildSubsystem;
		default:
			throw new ArgumentException("Invalid subsystem type!");
		}
	}
	/// <summary>
	/// Like the two lookups above, this maps each kind to its plugin object, and any other kind
	/// throws.
	/// </summary>
	public IConverterInfo GetSubsystemSettings(SubsystemKind a)
	{
		switch (a)
		{
		case SubsystemKind.Build:
			return BuildSubsystemPlugin;
		case SubsystemKind.Debug:
			return DebugSubsystemPlugin;
		case SubsystemKind.Project:
			return ProjectSubsystemPlugin;
		default:
			throw new ArgumentException("Invalid subsystem type!");
		}
	}
	/// <summary>
	/// This gives null when the debug subsystem instance is not of type _Type.
	/// </summary>
	public _Type GetSubsystemAs<_Type>() where _Type : class, DebugSubsystemBase
	{
		return DebugSubsystemInstance as _Type;
	}
	public const string RemoteUriPrefix = "vgdb://remote";
	/// <summary>
	/// RegisterPathServices uses this as the resource key for the target host's settings, while the
	/// build host's settings are stored without a key.
	/// </summary>
	public const string TargetMachineKey = "TargetMachine";
	/// <summary>
	/// The edit scope from BeginEdit is disposed by the using declaration after ApplyProjectEdit
	/// returns, including when it throws.
	/// </summary>
	public void EditProject(BuildTarget3 b,IProjectDescriptor a=null)
	{
		using var v=b.BeginEdit(null);
		ApplyProjectEdit(b,v,a);
	}
	/// <summary>
	/// Each subsystem with pending settings applies them, clears them, and is then recreated from
	/// the cleared settings. The project subsystem goes first because the build and debug
	/// subsystems are made for it, and the debug subsystem also for the build one.
	/// </summary>
	public void ApplyProjectEdit(BuildTarget3 b,IProjectEditContext a,IProjectDescriptor c)
	{
		// The configuration name includes the platform. It is null when no descriptor is passed.
		var v=new BuildManager(){Context=this,Target=b,EditContext=a,Configuration=c?.Config.NameIncludingPlatform};
		if(this.Settings.First!=null)
		{
			this.buildSubsystem.ApplyState(v,this.Settings.First);
			this.Settings.First=null;
			this.buildSubsystem=this.ProjectSubsystem.CreateProjectInstance(this,this.Settings.First);
		}
		// The build step is skipped when no build subsystem exists, which leaves Settings.Second
		// pending.
		if(this.Settings.Second!=null && this.debugSubsystem!=null)
		{
			this.debugSubsystem.ApplyState(v,this.Settings.Second);
			this.Settings.Second=null;
			this.debugSubsystem=this.BuildSubsystemInstance.CreateRunner(this,buildSubsystem,this.Settings.Second);
		}
		if(this.Settings.Third!=null)
		{
			this.toolchainSubsystem.ApplyState(v,this.Settings.Third);
			this.Settings.Third=null;
			this.toolchainSubsystem=DebugSubsystemInstance.CreateDebugInfoProvider(this,buildSubsystem,debugSubsystem,this.Settings.Third);
		}
		// Clearing comes after all three steps, so no cached data from before the edit survives.
		// Configurations sharing this cache lose their cached data as well.
		SharedState.Clear();
	}
	/// <summary>
	/// This returns the entries of b that were not detected, which are the user's own entries, by
	/// removing from b every entry that matches an entry of a (the previously detected list). b
	/// null gives an empty list, and a null gives a copy of b. c chooses GdbPathConverter remote
	/// paths over source-mapping paths when mapping b's entries.
	/// </summary>
	List<string> ExtractUserEntries(IEnumerable<string> b,IEnumerable<string> a,bool c)
	{
		if(b==null)
			return new ();
		if(a==null)
			return new (b);
		// Values start as false and become true once an entry of b matches them. Keys are compared
		// with the path comparer.
		var d=new Dictionary<string,bool> (VirtualSourceFolder.PathComparer.Instance);
		var e=new Dictionary<string,bool> (VirtualSourceFolder.PathComparer.Instance);
		// Quotes are trimmed first. Relative entries of a are resolved against ProjectDirectory
		// and compared with the raw entries of b. Absolute ones are compared with the mapped form of each entry
		// of b, from the converter or from the source mappings.
		foreach(var f in a)
		{
			var g=f.Trim('\"');
			if (PathUtil2.IsRelative(g))
				e[System.IO.Path.Combine(ProjectDirectory,PathUtil.ToNativePath(g))]=false;
			else
				d[g]=false;
		}
		var h=new List<string>(b);
		GdbPathConverter converter=null;
		if(c)
			converter=new ();
		// Example: a = {"/usr/include"} and b = {X, "C:\\mine"}, where X maps to "/usr/include". X
		// is removed and the result is {"C:\\mine"}.
		for(int i=0;i<h.Count;i++)
		{
			string j;
			if(c && converter!=null)
				j=converter.ToRemotePath(h[i]);
			else
				j=CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(h[i],BuildEnv,false);
			if(j!=null && d.ContainsKey(j))
			{
				// RemoveAt(i--) steps the index back so that the element shifted into position i
				// is still examined.
				h.RemoveAt(i--);
				d[j]=true;
			}
			else if(e.ContainsKey(h[i]))
			{
				e[h[i]]=true;
				h.RemoveAt(i--);
			}
		}
		// n stays true only when every entry of a, absolute or relative, was matched in b.
		var n=true;
		foreach(var o in d)
		{
			if(!o.Value)
			{
				n=false;
				break;
			}
		}
		foreach(var p in e)
		{
			if(!p.Value)
			{
				n=false;
				break;
			}
		}
		// If any detected entry is missing from b, the lists are treated as unrelated and no user
		// entries are returned. In the example above, adding "/opt/x" to a would make the result
		// empty.
		if(!n)
			h.Clear();
		return h;
	}
	/// <summary>
	/// This replaces a's detected specs, include directories and forced includes with what the
	/// build-subsystem object reads from gcc, and keeps the entries the user added. It returns
	/// without changes when a is null, there is no such object, it does not support a managed
	/// toolchain, or it reads no specs.
	/// </summary>
	public void ApplyIncludeSettings(IConfigurationContext a,out List<string> b)
	{
		b=new ();
		if(a == null || debugSubsystem==null || !debugSubsystem.SupportsManagedToolchain)
			return;
		var v=debugSubsystem.ReadGccSpecs(buildSubsystem);
		if (v==null)
			return;
		// User entries must be extracted before a.DetectedSpecs is overwritten on the next line, because they
		// are compared with the previously detected lists held in a.DetectedSpecs.
		var c=ExtractUserEntries(a?.IncludeDirs,a?.DetectedSpecs?.RawIncludeDirs,false);
		// Forced includes are compared in remote form because c is true, while include directories
		// go through the source mappings.
		var d=ExtractUserEntries(a?.ForcedIncludes,a?.DetectedSpecs?.ForcedIncludeFiles,true);
		a.DetectedSpecs = v;
		// For remote builds, detected directories are split into relative ones, which are later
		// resolved against the project directory, and absolute ones, which are normalized. The "."
		// entry is skipped.
		if(IsRemote)
		{
			var e=new List<string>();
			var f=new List<string>();
			foreach (var g in v.RawIncludeDirs)
			{
				if (g == ".")
					continue;
				if (PathUtil2.IsRelative(g))
					e.Add(g);
				else
					f.Add(PathUtil2.NormalizePath(g));
			}
			if (a.IncludeDirs?.FirstOrDefault(s=>s.StartsWith(RemoteUriPrefix))!=null)
				a.IncludeDirs=f.Select(s=>RemoteUriPrefix+s).ToList();
			else
				a.IncludeDirs=(new SourceMappingContext()).MapRemoteDirectories(BuildHost,f,CurrentSourceDirMapping,BuildEnv);
			if (a.IncludeDirs == null)
				a.IncludeDirs = new();
			foreach (var g in e)
			{
				// Path.Combine can throw on characters that are invalid in a path, and such
				// entries are dropped.
				try
				{
					a.IncludeDirs.Add(System.IO.Path.Combine(ProjectDirectory,PathUtil.ToNativePath(g)));
				}
				catch
				{
				}
			}
			// Detected forced includes are rebuilt as local paths. Any file that yields null or
			// throws is left out, and the user's forced includes are appended after them.
			a.ForcedIncludes=new();
			if (v.ForcedIncludeFiles!=null && v.ForcedIncludeFiles.Count>0)
			{
				var g=new GdbPathConverter();
				foreach (var ff in v.ForcedIncludeFiles)
				{
					try
					{
						var p = IsRemote ? g.GetLocalCopy(BuildRunner,ff,false) : CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(ff, BuildEnv, false, false);
						if (p != null)
							a.ForcedIncludes.Add(p);
					}
					catch
					{
					}
				}

			}
			a.ForcedIncludes.AddRange(d);
		}
		else
			a.IncludeDirs=VisualGDB.Wizard.Toolchains.ToolchainDefinition.MapDetectedIncludeDirs(CurrentSourceDirMapping,v, this.ProjectDirectory,null);

		// For subsystems other than managed ones, user directories under SYS:TESTFW_BASE are
		// dropped, compared case-insensitively, and the current test framework's directories are
		// added in their place. Directories of a framework chosen earlier therefore do not linger.
		if(!(ProjectSubsystem is ManagedSubsystem))
		{
			var f=AppHost.GetVariables(AppHost.VariableScope.System);
			var g=f["SYS:TESTFW_BASE"];
			for(var i=0;i<c.Count;i++)
			{
				if(c[i].StartsWith(g,StringComparison.InvariantCultureIgnoreCase))
					c.RemoveAt(i--);
			}
			var h=TestFramework;
			if(h?.Configuration?.AdditionalIncludeDirs != null)
				c.AddRange(h.GetIncludeDirs(f));
			// The test framework's macros, given in A=B form, are appended to the specs assigned
			// to a.DetectedSpecs above.
			if(h?.Configuration?.AdditionalPreprocessorMacros != null && a!=null)
				a.DetectedSpecs?.PreprocessorMacros?.AddRange(h.GetPreprocessorMacros(f).Select(m=>CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(m,false)));
		}


		// User directories go after the detected ones.
		a.IncludeDirs.AddRange(c);
	}
	/// <summary>
	/// This needs the build-subsystem object to exist. It prefers that object's toolchain key and
	/// BSP toolchain, and falls back to the configuration's ToolchainID and toolchain binding.
	/// </summary>
	public void SelectToolchain(ToolchainSelectionHolder a)
	{
		var v=debugSubsystem.Toolchain?.Key??ToolchainID;
		var d=debugSubsystem.Toolchain?.BSPToolchain??Toolchain?.ToolchainBinding;
		ProjectSubsystem.ConfigureToolchainTarget(this,a,v,d);
	}
	/// <summary>
	/// This is null when there is no build-subsystem object.
	/// </summary>
	public CompilerInfo CodeSenseSession=>debugSubsystem?.GetCompilerInfo();
	/// <summary>
	/// The toolchain side of the configuration's build settings while the project properties edit
	/// them.
	/// </summary>
	public ToolchainSettingsHandler ToolchainHandler => new ToolchainSettingsHandler(this);
	/// <summary>
	/// Tests the configuration's toolchain on the machine that builds it (gcc, g++, gdb and make),
	/// showing the progress, and writes what it found to output (when given). Throws when the
	/// toolchain is not installed or neither gcc nor g++ runs; messages lists what else is missing.
	/// </summary>
	public void TestToolchain(ILineSink output, out List<string> messages)
	{
		var toolchain=Toolchain??throw new Exception("The toolchain of the configuration ("+ToolchainID.ID+") is not installed");
		// The command connection to the build host is opened inside the itemized action and
		// disposed when the test returns or throws.
		var result=AppHost.ActionRunner.RunItemized(progress=>
		{
			using (CommandRunner2 runner=AppHost.ActionRunner.Connections.Connect(BuildHost,ConnectionMode.Command,progress))
				return new CompilerSpecsProvider(runner,BuildEnv,toolchain,null).TestToolchain(progress);
		},"Testing the toolchain",null,CompilerSpecsProvider.ProgressStepLabels);
		if(result.GccResult==null)
			throw new Exception("The compiler of "+ToolchainID.ID+" could not be run");
		messages=new List<string>();
		if(!result.GxxAvailable)
			messages.Add("g++ was not found");
		if(result.GdbResult==null)
			messages.Add("gdb was not found");
		// The compiler line is written first, then the gdb line when gdb was found, then each
		// missing-tool message.
		output?.WriteMessage("Compiler: "+result.GccResult);
		if(result.GdbResult!=null)
			output?.WriteMessage("GDB: "+result.GdbResult);
		foreach(var m in messages)
			output?.WriteMessage(m);
	}
	
	/// <summary>
	/// The configuration file is removed only when the compiler info supports removal. The saved
	/// settings file is then deleted if it exists.
	/// </summary>
	public void CleanupProjectFiles(IProjectEditContext a)
	{
		var v=debugSubsystem==null?null:debugSubsystem.GetCompilerInfo();
		if(v != null && v.SupportsRemove)
			v.RemoveConfigurationFile(a);
		if (!string.IsNullOrEmpty(this.ProjectSettings.SavedFileName) && System.IO.File.Exists(this.ProjectSettings.SavedFileName))
			System.IO.File.Delete(this.ProjectSettings.SavedFileName);
	}
	/// <summary>
	/// Both lists come straight from the project subsystem.
	/// </summary>
	public IEnumerable<LaunchConfiguration> GetLaunchConfigurations()
	{
		return ProjectSubsystem.GetEmptyItems(this);
	}
	public IEnumerable<ProjectTarget2> GetProjectTargets()
	{
		return ProjectSubsystem.GetEmptyDescriptors(this);
	}
	public IPathResolver2 RemoteConfig=>BuildSubsystemPlugin;
	public override void Dispose()
	{
		// The base is disposed before the build subsystem.
		base.Dispose();
		debugSubsystem?.Dispose();
	}
	/// <summary>
	/// This builds one flag list, in order: target flags from the detected macros, include options,
	/// -D macros, forced includes, the prefix file and gcc_compat.h. That list becomes both the
	/// default C and C++ flags, and the build-subsystem object's default build state is then
	/// layered on top. The timestamp is taken before any loading.
	/// </summary>
	internal CodeSenseProfile BuildCodeSenseProfile(IProjectDescriptor a,ICppLanguageService b)
	{
		var v=DateTime.Now;
		var settings=IConfigurationContext.Load(a, out var prefixFileName);
		if(settings==null)
			throw new Exception("Cannot load IntelliSense settings for "+a.Target.ProjectFilePath);
		var c=ClangTargetFlags.BuildTargetFlags(AppHost.CacheRoot,settings?.DetectedSpecs?.PreprocessorMacros);
		// This is the build host's source-cache directory. Include directories inside it become
		// -isystem options.
		var f=SourceMappingContext.GetCacheDirectory(BuildHost,true);

		var d=new List<string>();
		var e=new List<string>();
		// Each entry has its variables expanded. Remote-prefixed entries are collected for
		// mapping, others are used as they are, and entries whose expansion throws are skipped.
		foreach (var g in settings.IncludeDirs.EnsureNotNull())
		{
			try
			{
				var h=BuildEnv.ExpandVariables(g);
				if (h.StartsWith(RemoteUriPrefix))
					d.Add(h.Substring(RemoteUriPrefix.Length));
				else
					e.Add(h);
			}
			catch
			{
			}
		}
		if (d.Count>0)
		{
			var g=new SourceMappingContext();
			// Mapped remote directories are processed after the local ones.
			e.AddRange(g.MapRemoteDirectories(BuildHost,d,CurrentSourceDirMapping,BuildEnv).EnsureNotNull());
		}
		foreach (var q in e)
		{
			try
			{
				string g;
				// Relative entries are resolved against the project directory before the existence
				// check.
				if (System.IO.Path.IsPathRooted(q))
					g=System.IO.Path.GetFullPath(q);
				else
					g=System.IO.Path.GetFullPath(System.IO.Path.Combine(this.ProjectDirectory,q));
				// Directories that do not exist are silently left out. Copies of the build machine's
				// directories in the source cache are system directories (-isystem), the others -I.
				if(System.IO.Directory.Exists(g))
				{
					if(f!=null && !IsOutside(f,g))
					{
						c.Add("-isystem");
						c.Add(g);
					}
					else
						c.Add("-I"+g);
				}
			}
			catch
			{
			}
		}
		if(settings.Macros!=null)
		{
			foreach (var g in settings.Macros)
			{
				var h=BuildEnv.ExpandVariables(g.Value);
				// Example: key "DEBUG" with value "1" gives "-DDEBUG=1". An empty value gives
				// "-DDEBUG".
				var q=string.IsNullOrEmpty(h)?"":("="+h);
				c.Add($"-D{BuildEnv.ExpandVariables(g.Key)}{q}");
			}
		}
		if(settings.ForcedIncludes!=null)
		{
			foreach (var g in settings.ForcedIncludes)
			{
				try
				{
					var s=BuildEnv.ExpandVariables(g);
					var v0=System.IO.Path.IsPathRooted(s);
					// Relative forced includes are combined with the project directory. Unlike
					// include directories, they are not checked for existence.
					c.Add("-include");
					if(v0)
						c.Add(s);
					else
						c.Add(System.IO.Path.Combine(this.ProjectDirectory,s));
				}
				catch
				{
				}
			}
		}

		try
		{
			// The first line starting with "#if" decides the prefix file's state. If it contains
			// CodeSenseMacro, the file is kept as it is. Any other #if marks it for rewriting, and
			// no #if leaves it unchanged.
			if(prefixFileName!=null && System.IO.File.Exists(prefixFileName))
			{
				c.Add("-include");
				c.Add(prefixFileName);
				var v0=false;
				using (var v1=new System.IO.StreamReader(prefixFileName))
				{
					var line=v1.ReadLine();
					while(!v1.EndOfStream)
					{
						if(line==null)
							break;
						if(line.Trim().StartsWith("#if"))
						{
							if(line.Contains(IConfigurationContext.CodeSenseMacro))
								break;
							v0 = true;
							break;
						}
						line=v1.ReadLine();
					}
				}
				var resolver=new IConfigurationContext.MacroPathResolver(this.ProjectDirectory,a?.Configuration);
				// Rewriting notifies the active session, moves the old file aside and saves the
				// detected specs back under CodeSenseMacro, with paths translated by the resolver.
				// Any exception in this block is ignored, and the -include options already added
				// stay.
				if(v0 && settings.DetectedSpecs!=null)
				{
					AppHost.ActionRunner.ActiveSession?.OnBeforeSavingProfile(prefixFileName);
					ProcessTerminator.MoveAsideFile(prefixFileName);
					settings.DetectedSpecs.SaveToVSHeaderFile(prefixFileName,p=>resolver.Translate(p,true),IConfigurationContext.CodeSenseMacro);
				}
			}
		}
		catch
		{
		}
		try
		{
			// gcc_compat.h from the BSP folder is added last, and only when it exists.
			var v4=AppHost.LocateBSPFolder("gcc_compat.h");
			if (File.Exists(v4))
			{
				c.Add("-include");
				c.Add(v4);
			}
		}
		catch
		{
		}

		var flags=new CompilerFlagChunkForCodeSense(c);
		var profile=new CodeSenseProfile(){
			ProjectPath=a.Target.ProjectFilePath,
			ConfigurationAndPlatform=a.Config.NameIncludingPlatform,
			DefaultCFLAGS=flags,
			DefaultCXXFLAGS=flags,
			Timestamp=v,
			ExternalSourceSetFiles= this.ProjectSettings.CodeSense.ExternalSourceFileList==null?null:new []{ this.ProjectSettings.CodeSense.ExternalSourceFileList},
			ProviderSpecificTag= this.ProjectSettings.SavedFileName,
		};
		if(debugSubsystem!=null)
		{
			var state=debugSubsystem.GetDefaultBuildState();
			// Build-state flags are split at single spaces, so "-O2 -g" becomes ["-O2","-g"], and
			// they are layered over the chunk built above.
			if(state.CFLAGS!=null)
				profile.DefaultCFLAGS=new CompilerFlagChunkForCodeSense(state.CFLAGS.Split(' '),profile.DefaultCFLAGS);
			if(state.CXXFLAGS!=null)
				profile.DefaultCXXFLAGS=new CompilerFlagChunkForCodeSense(state.CXXFLAGS.Split(' '),profile.DefaultCXXFLAGS);
			var projectDir=System.IO.Path.GetDirectoryName(a.Target.ProjectFilePath);
			// Dependencies are stored relative to the directory of the project file.
			profile.DependenciesRelativeToProject=ArrayComparer.SelectToArray<string,string>(state.Dependencies,p=>NativePath.GetRelativePath2(projectDir,p,false));
		}
		return profile;
	}
	/// <summary>
	/// Nothing happens unless the build-subsystem object is a CodeSenseHandler.
	/// </summary>
	internal void UpdateCodeSense(CodeSenseProfile a,ICppLanguageService b)
	{
		(debugSubsystem as CodeSenseHandler)?.ImportCMakeFlags(a,b);
	}
	/// <summary>
	/// This throws when there is no project-subsystem object or when that object makes no template.
	/// </summary>
	public TemplateExport ExportTemplate(BuildTarget3 a,string b)
	{
		var v=new BuildConfig(){Target=a};
		if(buildSubsystem==null)
			throw new Exception("This type of project cannot be exported to a template");
		var c=buildSubsystem.CreateProjectTemplate(v,debugSubsystem,toolchainSubsystem);
		if(c==null)
			throw new Exception("The current project type cannot be exported to a template");
		return new (this,c,v,b);
	}
	/// <summary>
	/// Whether path lies outside directory (a path relative to it would climb out with "..").
	/// </summary>
	static bool IsOutside(string directory,string path)
	{
		// Example: for directory "/a/b", path "/a/b/c" gives "c" (inside), and "/a/x" gives "../x"
		// (outside). A result that is not relative counts as outside.
		var v=PathUtil2.MakeRelative(directory,path,true);
		return !PathUtil2.IsRelative(v) || v==".." || v.StartsWith("../");
	}
	/// <summary>
	/// This classifies a discovered include directory, checking in order for a remote URL, the
	/// toolchain directory or its sysroot, a directory under the project, and a directory the
	/// source mappings can map. Anything else is Invalid.
	/// </summary>
	public AutoDiscoveredDirectory DiscoverDirectory(string buildPath)
	{
		// Remote URLs under the build directory are made relative to it. Otherwise the URL path is
		// used as is.
		if (PathSegments.TryParseRemoteUri(buildPath, out var codingAssistancePath))
		{
			var buildDirectory=BuildDirectory;
			if (buildDirectory != null && !IsOutside(buildDirectory,codingAssistancePath))
			{
				var localPath=PathUtil2.MakeRelative(buildDirectory,codingAssistancePath,true);
				return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.RemoteURL,buildPath,null,localPath,codingAssistancePath);
			}
			else
			{
			return new AutoDiscoveredDirectory(
				AutoDiscoveredDirectoryType.RemoteURL,
				buildPath,
				null,
				codingAssistancePath,
				codingAssistancePath);
			}
		}

		var fullPath=NativePath.GetExactCase(buildPath);
		// The toolchain directory counts as unknown when the variable expands to nothing or still
		// contains an unexpanded "$(".
		var toolchainDir=BuildEnv.ExpandVariables("$(ToolchainDir)");
		if (string.IsNullOrEmpty(toolchainDir) || toolchainDir?.Contains("$(") == true)
			toolchainDir = null;
		var rel=NativePath.GetRelativePath2(this.ProjectDirectory,fullPath,false);
		// A path equal to the project directory gives an empty relative path, which is stored as
		// ".".
		if (string.IsNullOrEmpty(rel))
			rel=".";
		bool isSelectorPath = false;
		// The local application data directory itself is never classified as project-relative, even when it lies
		// under the project.
		if(NativePath.ArePathsEqual(fullPath,AppHost.LocalAppDataDirectory))
			isSelectorPath=true;

		// The path must equal the toolchain directory itself, so the substring is empty and
		// toolchainPath is "$(ToolchainDir)". This branch is skipped for OtherSubsystem.
		if (NativePath.ArePathsEqual(fullPath, toolchainDir) && !(ProjectSubsystem is OtherSubsystem))
		{
			var toolchainPath = "$(ToolchainDir)" + fullPath.Substring(toolchainDir.TrimEnd('\\', '/').Length);
			// When the path is also the sysroot, the IntelliSense form is "=" followed by the path
			// relative to the sysroot.
			if(TryGetSysroot(out var sysroot) && NativePath.ArePathsEqual(fullPath,sysroot))
			{
				var rel2=NativePath.GetRelativePath2(sysroot,fullPath,false);
				if (rel2!=null)
					return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.FromSysroot, buildPath, toolchainPath, "=/" + rel2.Replace('\\', '/'), fullPath);
			}
			return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.FromToolchainDirectory, buildPath, toolchainPath, toolchainPath.Replace('\\', '/'), fullPath);
		}
		else if (!System.IO.Path.IsPathRooted(rel) && !isSelectorPath)
		{
			// Example: with the project in "C:\\p", "C:\\p\\inc" is stored as "inc", and "C:\\p"
			// itself is stored as "$(ProjectDir)".
			return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.RelativeToProject, buildPath, rel == "." ? "$(ProjectDir)" : rel, rel.Replace('\\', '/'), fullPath);
		}
		else
		{
			// When the source mappings cannot map the path, the result is Invalid with no
			// IntelliSense path, and SaveDiscoveredDirectories skips such an entry.
			var mapped = CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(fullPath, BuildEnv, IsRemote);

			if (mapped != null)
				return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.GenericAbsoluteOrFromAppdata, buildPath, fullPath, mapped, fullPath);
			else
				return new AutoDiscoveredDirectory(AutoDiscoveredDirectoryType.Invalid, buildPath, buildPath, null, null);
		}
	}

	/// <summary>
	/// This collects each complete entry's build path, storing an empty one as ".". For make
	/// configurations it also adds the IntelliSense path to the loaded IntelliSense settings and
	/// saves them. With a set, the build paths go into the pending Settings.Second through the
	/// build-subsystem object, and ApplyProjectEdit applies them later.
	/// </summary>
	public void SaveDiscoveredDirectories(IEnumerable<AutoDiscoveredDirectory> c,IProjectDescriptor b,bool a = true)
	{
		var v=new List<string>();
		var iResult=default(IConfigurationContext);
		if(b.Configuration is IMakeConfiguration)
			iResult=IConfigurationContext.Load(b);
		foreach(var d in c)
		{
			if(d.BuildPath == null || d.IntelliSensePath == null)
			{
				Diagnostics2.Log.Info("Warning: skipping an incomplete auto-detected directory");
				continue;
			}
			string e=d.BuildPath;
			if(e!=null)
			{
				if(e=="")
					e=".";
				v.Add(e);
				if(iResult != null)
					iResult.IncludeDirs?.Add(d.IntelliSensePath);
			}
		}
		if(a)
			DebugSubsystem.AddBuildFlagValues(v,ref Settings.Second);
		iResult?.Save(b);
	}
	/// <summary>
	/// This only changes the pending Settings.Second, which takes effect at the next
	/// ApplyProjectEdit.
	/// </summary>
	public void AddSourceMapping(BuildFlagDefinition a,string b=null)
	{
		DebugSubsystem.AddBuildFlags(a,b,ref Settings.Second);
	}
	/// <summary>
	/// This throws unless the configuration's toolchain identity is a ManagedToolchain.
	/// </summary>
	public ProjectCreationContext CreateToolchainEditContext(string a)
	{
		var v = Toolchain?.Identity as ManagedToolchain;
		if(v==null)
			throw new Exception("Failed to load toolchain referenced in "+ this.ProjectSettings?.SavedFileName+". Please check your settings.");

		return new ProjectCreationContext(){
			ProjectPath=a,
			ProjectSettings= this.ProjectSettings,
			Toolchain=v,
			SourceHostSettings=ProjectSubsystem.RemoteHostSettings,
			TargetHostSettings=TargetHost,
			Context=DebugSubsystem.GetToolFlagsInfo(),
		};
	}
	/// <summary>
	/// a holds C flags and b C++ flags, and only per-file entries that already have an override
	/// receive them. Example: "util.C" gets a (the check ignores case), "main.cpp" gets b, and a
	/// null path gets a. An empty or null array adds nothing.
	/// </summary>
	public static void ApplyPerFileFlags(CodeSenseProfile c, string[] a, string[] b)
	{
		if(c?.PerFileConfigurations == null)
			return;

		var ss=a.IsNullOrEmpty()?null:new CompilerFlagChunkForCodeSense(a);
		var ss2=b.IsNullOrEmpty()?null:new CompilerFlagChunkForCodeSense(b);
		foreach (var perFile in c.PerFileConfigurations)
		{
			if (perFile.CompilerArgumentsOverride != null)
			{
				var flags=perFile.FilePathRelativeToProject?.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase)==false?ss2:ss;
				if(flags!=null)
					perFile.CompilerArgumentsOverride = perFile.CompilerArgumentsOverride.Concat(flags);
			}
		}
	}

	/// <summary>
	/// Project-level CFLAGS and CXXFLAGS are layered only over defaults that already exist.
	/// Per-file overrides get the same flags, and the profile's settings are replaced by the
	/// project's extra settings.
	/// </summary>
	public void ApplyCodeSenseFlags(CodeSenseProfile a)
	{
		if(this.ProjectSettings.CodeSense.CFLAGS!=null && a.DefaultCFLAGS!=null)
			a.DefaultCFLAGS=new CompilerFlagChunkForCodeSense(this.ProjectSettings.CodeSense.CFLAGS.Split(' '),a.DefaultCFLAGS);
		if(this.ProjectSettings.CodeSense.CXXFLAGS!=null && a.DefaultCXXFLAGS!=null)
			a.DefaultCXXFLAGS=new CompilerFlagChunkForCodeSense(this.ProjectSettings.CodeSense.CXXFLAGS.Split(' '),a.DefaultCXXFLAGS);

		ApplyPerFileFlags(a, this.ProjectSettings.CodeSense.CFLAGS?.Split(' '), this.ProjectSettings.CodeSense.CXXFLAGS?.Split(' '));

		a.Settings= this.ProjectSettings.CodeSense.ExtraSettings;
		// Only non-null roots are kept.
		a.DownloadablePackageRoots=new [] {(ProjectSubsystem as ManagedSubsystem)?.GetBspDirectory(),AppHost.FrameworkCatalog?.Directories.EFPBase,AppHost.FrameworkCatalog?.Directories.TestFWBase}.WhereNotNull().ToArray();

		try
		{
			var v=new {root= this.ProjectDirectory};
			// A failure while resolving these directories is ignored, and the profile keeps its
			// previous value.
			a.AdditionalCodedTracepointDirectories = this.ProjectSettings.CodedTracepoints?.ExtraDirectoriesToScan?.ArraySelect(c=>PathUtil.MakeAbsolute(v.root,c,MeldeTia.Tools.PathSemanticsFlags.Default));
		}
		catch
		{
		}
		// Code analyzer flags go after all other defaults and after every per-file override.
		if (this.ProjectSettings.CodeSense.CodeAnalyzerSettings.Valid)
		{
			var extra=new CompilerFlagChunkForCodeSense(this.ProjectSettings.CodeSense.CodeAnalyzerSettings.AppendTo(new string[0]));
			a.DefaultCFLAGS=new CompilerFlagChunkForCodeSense(a.DefaultCFLAGS,extra.Flags);
			a.DefaultCXXFLAGS=new CompilerFlagChunkForCodeSense(a.DefaultCXXFLAGS,extra.Flags);
			if (a.PerFileConfigurations != null)
				foreach (var perFile in a.PerFileConfigurations)
				{
					if (perFile.CompilerArgumentsOverride != null)
						perFile.CompilerArgumentsOverride = perFile.CompilerArgumentsOverride.Concat(extra);
				}
		}

		if (ProjectSubsystem is ManagedSubsystem)
			a.Settings.ShowVariableSizes=true;
	}

	/// <summary>
	/// With no dictionary, nothing is registered. The completion provider is added only when
	/// BuildEnv is a BuildLogSink, and c adds the build host's settings and, under
	/// TargetMachineKey, the target host's.
	/// </summary>
	public void RegisterPathServices(ResourceDictionary a, SysrootResolver b, bool c=false)
	{
		if(a==null)
			return;
		a[ModelTransformerKeys.DefaultPathTransformer]=new ProjectPathTransformer(this,b);
		a[ModelTransformerKeys.PersistentDirectoriesManager]=new PersistentDirectoryStore(this);
		if(BuildEnv is BuildLogSink v)
			a[ModelTransformerKeys.DefaultCompletionProvider]=new PathCompletionProvider(v);
		if(c) {
			HostSettingsPersister.ApplyToResources(a,BuildHost, null);
			HostSettingsPersister.ApplyToResources(a,TargetHost, TargetMachineKey);
		}
	}
	/// <summary>
	/// The provider is found through WPF resource lookup from the control. The result is null when
	/// no provider is found.
	/// </summary>
	public static ProjectConfiguration FindProjectContext(UserControl a)
	{
		return (a.TryFindResource("DravidorProjectContextProvider") as IProjectContextProvider)?.GetMostRecentProjectContext();
	}
	/// <summary>
	/// With the Custom edition and a sysroot from the project-subsystem object, that sysroot's host
	/// and path are used with variables expanded. Otherwise the whole file system of the target
	/// host is synchronized from "/".
	/// </summary>
	public void SynchronizeSysroot(string a)
	{
		if(EditionChecker.IsAvailable(EditionChecker.Edition.Custom,false)
			&& buildSubsystem is ISysrootProvider v
			&& v.Sysroot!=null)
		{
			var v0=BuildEnv.ExpandVariables(v.Sysroot.Host);
			var v1=BuildEnv.ExpandVariables(v.Sysroot.Path);
			SysrootSynchronizationWindow.Run(a,v0,v1,true);
		}
		else
			SysrootSynchronizationWindow.Run(a,TargetHost,"/",true);
	}

	/// <summary>
	/// The build directory is always added. The source directory is added only when valid and
	/// different from the build directory, the deployment directory's parent only for a target
	/// host, and the project directory only when it differs from the source directory. Subsystems
	/// may then append their own items.
	/// </summary>
	public void CollectBuildArtifacts(List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> a)
	{
		var v=RemotePathHelpers.CreateDocumentPath(BuildHost,BuildDirectory);
		a.Add(new ProjectLevelSmartTerminalContext.NamedDirectory()
		{
			Icon=ProjectLevelSmartTerminalContext.BuildArtifactIcon.Build,
			Path=v,
			Name="Build directory",
		});

		var buildPath=BuildEnv.ExpandVariables(ProjectSubsystem.MainSourceDirectoryExpression);
		var v2=RemotePathHelpers.CreateDocumentPath(BuildHost,buildPath);
		if(v2.IsValid && v2!=v)
			a.Add(new ProjectLevelSmartTerminalContext.NamedDirectory()
			{
				Icon=RemoteHostSettings.IsValid(BuildHost)?ProjectLevelSmartTerminalContext.BuildArtifactIcon.HardDrive:ProjectLevelSmartTerminalContext.BuildArtifactIcon.SourceCode,
				Path=v2,
				Name="Source directory",
			});

		if(TargetHost!=null)
		{
			var v3=RemotePathHelpers.CreateDocumentPath(TargetHost,PathUtil2.ParentDirectory(DeploymentPath));
			if(v3.IsValid)
				a.Add(new ProjectLevelSmartTerminalContext.NamedDirectory()
				{
					Icon=ProjectLevelSmartTerminalContext.BuildArtifactIcon.Linux,
					Path=v3,
					Name="Deployment directory",
				});
		}

		var v4=RemotePathHelpers.CreateDocumentPath(null, this.ProjectDirectory);
		if(v4.IsValid && v4!=v2)
			a.Add(new ProjectLevelSmartTerminalContext.NamedDirectory()
			{
				Icon=ProjectLevelSmartTerminalContext.BuildArtifactIcon.Windows,
				Path=v4,
				Name="Project directory",
			});

		{
			if(ProjectSubsystem is TerminalArtifactProvider v5)
				v5.AddProjectArtifacts(this,a);
			if(BuildSubsystemInstance is TerminalArtifactProvider v6)
				v6.AddProjectArtifacts(this,a);
		}
	}

	/// <summary>
	/// Extension shortcuts come first in the index range, followed by the low-level custom
	/// shortcuts. Example: with 2 extension and 3 custom shortcuts, index 3 is custom shortcut 1,
	/// named "2 …", because names count custom shortcuts from 1.
	/// </summary>
	public class ShortcutList
	{
		VisualGDB.Backend.Subsystems.Settings.CustomShortcutSettings shortcutSettings;
		ProjectConfiguration project;
		public ShortcutList(VisualGDB.Backend.Subsystems.Settings.CustomShortcutSettings c,ProjectConfiguration b,VisualGDBExtensibility.IVisualGDBDesignExtension a)
		{
			shortcutSettings=c;
			project=b;
			if(a!=null && EditionChecker.IsAvailable(EditionChecker.Edition.Custom,false))
			{
				var v=a.CustomShortcuts;
				if(v!=null)
					this.extensionShortcuts.AddRange(v);
			}
		}
		public int ShortcutCount=>(shortcutSettings?.Shortcuts.Count??0)+extensionShortcuts.Count;
		public void RunShortcut(int index)
		{
			// An extension shortcut hands its settings to a launcher. If it launched anything, the
			// settings go to a temporary file, a GDB session opens from it and the file is then
			// deleted. If the shortcut launched nothing, no session starts.
			if(index<this.extensionShortcuts.Count)
			{
				var v=new ProjectSettingsLauncher();
				this.extensionShortcuts[index].Execute(v);
				if(v.Settings!=null)
				{
					var fn=AppHost.GetTempFileName();
					v.Settings.SaveAsOrThrow(fn,false);
					AppHost.ActionRunner.ActiveSession?.OpenGDBSession(new GDBSessionLaunchOptions(){MainSettingsFile=new ProjectSettingsFileInfo(fn)},false);
					File.Delete(fn);
				}
			}
			else
			{
				index-=this.extensionShortcuts.Count;
				// An index past the last custom shortcut, or no custom settings at all, does
				// nothing.
				if(index<0 || shortcutSettings==null || index>=shortcutSettings.Shortcuts.Count)
					return;
				Diagnostics2.Log.Info($"Running low-level shortcut #{index}...");
			new ProcessSignals.CustomActionListRunner(project,true).ExecuteActions(shortcutSettings.Shortcuts[index]);
			}
		}
		public string GetShortcutName(int index)
		{
			if(index<this.extensionShortcuts.Count)
				return this.extensionShortcuts[index].Name;
			else
			{
				index-=this.extensionShortcuts.Count;
				if(index<0 || shortcutSettings==null || index>=shortcutSettings.Shortcuts.Count)
					return "Invalid shortcut";
				return $"{index+1} {shortcutSettings.Shortcuts[index].GetName()}";
			}
		}
		List<IVisualGDBCustomShortcut> extensionShortcuts=new ();
		class ProjectSettingsLauncher:VisualGDBExtensibility.IVisualGDBDebugLauncher
		{
			public VisualGDB.VisualGDBProjectSettings2 Settings;
			/// <summary>
			/// This accepts only a VisualGDBProjectSettings2 and throws for anything else.
			/// </summary>
			public void LaunchDebugSession(object a)
			{
				if(a is VisualGDBProjectSettings2 v)
					this.Settings=v;
				else
					throw new Exception("Expected a project settings object of type "+typeof(VisualGDBProjectSettings2).Name);
			}
		}
	}
	/// <summary>
	/// Controller stays null until CreateController runs, and ResetController clears it again.
	/// </summary>
	public class ToolchainSelectionHolder
	{
		public ToolchainSelectionController Controller
		{
			get;
			private set;
		}
		internal void ResetController()
		{
			Controller=null;
		}
		internal void CreateController(ToolchainFilter b,ToolchainSelectionDefaults a)
		{
			Controller=new(b,a);
		}
	}
	/// <summary>
	/// CreateToolchainEditContext fills this plain data holder.
	/// </summary>
	public class ProjectCreationContext
	{
		public string ProjectPath;
		public VisualGDBProjectSettings2 ProjectSettings;
		public RemoteHostSettings SourceHostSettings,TargetHostSettings;
		public ManagedToolchain Toolchain;
		public ConfigurationExport Context;
	}
	/// <summary>
	/// This maps paths between browse dialogs and text boxes. Toward the text box it tries, in
	/// order, a path relative to the build directory, sysroot or source-mapping forms for local
	/// projects, and then variable substitution. In the other direction it expands variables,
	/// resolves relative paths against the build directory and then undoes the sysroot and source
	/// mappings.
	/// </summary>
	class ProjectPathTransformer:IPathTransformer
	{
		readonly ProjectConfiguration project;
		SysrootResolver sysrootResolver;
		public ProjectPathTransformer(ProjectConfiguration a,SysrootResolver b)
		{
			this.project=a;
			this.sysrootResolver=b;
		}

		/// <summary>
		/// The accessor's host is compared with the configuration's BuildHost. Accessors that are
		/// not a HostSettingsPersister supply a null host.
		/// </summary>
		bool IsTargetMachine(IFSAccessor a)
		{
			return RemoteHostSettings.AreEqual((a as HostSettingsPersister)?.Host,this.project.BuildHost);
		}

		public void MapPath(MapPathEventArgs a)
		{
			if(this.project == null)
			{
				return;
			}

			if(a.Direction==PathMapDirection.BrowseToTextBox)
			{
				if(a.UseRelativePath && IsTargetMachine(a.TargetMachineAccessor)&& this.project.GetBuildDirectory(PathCategories.UserPaths)!=null)
				{
					// Example: with build directory "/home/u/build", "/home/u/build/inc" becomes
					// "inc", and the directory itself becomes ".". Backslashes turn into slashes.
					var v=NativePath.GetRelativePath2(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path,false);
					if(v!=null && !System.IO.Path.IsPathRooted(v))
					{
						a.Path=v.Replace('\\','/');
						if(a.Path=="")
							a.Path=".";
						return;
					}
				}

				// Sysroot and source-mapping substitution apply only to projects built on this computer. Variable
				// substitution may still replace the result afterwards.
				if(!this.project.IsRemote && a.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteSysroot))
				{
					if(sysrootResolver?.TryRelativizePath(ref a.Path,false)==true)
						return;
					a.Path= project.Configuration.Project.CustomSourceDirectories.LocalSourcePathToGDBSourcePath(a.Path,this.project.BuildEnv,false);
				}
				if(a.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteVariables))
				{
					// Related variable names are separated by '|'. A non-null substitution ends
					// the mapping.
					var v=this.project.BuildEnv.SubstituteVariables(a.Path,a.RelatedVariableNames==null?new string[0]:a.RelatedVariableNames.Split('|'));
					if(v!=null)
					{
						a.Path=v;
						return;
					}
				}
			}
			else
			{
				if(a.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteVariables))
					a.Path=this.project.BuildEnv.ExpandVariables(a.Path);
				try
				{
					// Paths on a remote host are joined and normalized in POSIX style, and other
					// paths with Path.GetFullPath. An exception here falls through to the sysroot
					// step.
					if(IsTargetMachine(a.TargetMachineAccessor) && this.project.GetBuildDirectory(PathCategories.UserPaths)!=null && PathUtil2.IsRelative(a.Path))
					{
						if(a.TargetMachineAccessor is HostSettingsPersister)
							a.Path=PathUtil2.NormalizePath(PathUtil2.Combine(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path));
						else
							a.Path=System.IO.Path.GetFullPath(System.IO.Path.Combine(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path));
						return;
					}
				}
				catch
				{
				}
				if(!this.project.IsRemote && a.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteSysroot))
				{
					if(sysrootResolver?.TryResolvePath(ref a.Path)==true)
						return;
					a.Path= project.Configuration.Project.CustomSourceDirectories.GDBSourcePathToLocalSourcePath(a.Path,this.project.BuildEnv,false,false);
				}
			}
		}

		public void RebasePath(RebasePathEventArgs a)
		{
			if(IsTargetMachine(a.Accessor)&& this.project.GetBuildDirectory(PathCategories.UserPaths)!=null)
			{
				if(a.Direction==RelativePathTransformDirection.AbsoluteToRelative)
				{
					var v=NativePath.GetRelativePath2(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path,false);
					if(v!=null && !System.IO.Path.IsPathRooted(v))
					{
						a.Path=v.Replace('\\','/');
						if(a.Path=="")
							a.Path=".";
						return;
					}
				}
				else
				{
					// Relative paths starting with "=" are sysroot-relative and are left
					// unchanged.
					if(PathUtil2.IsRelative(a.Path) && !a.Path.StartsWith("="))
					{
						if(a.Accessor is HostSettingsPersister)
							a.Path=PathUtil2.NormalizePath(PathUtil2.Combine(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path));
						else
							a.Path=System.IO.Path.GetFullPath(System.IO.Path.Combine(this.project.GetBuildDirectory(PathCategories.UserPaths),a.Path));
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// This remembers the last browsed directory under the key "&lt;settings
	/// file&gt;:&lt;automation id&gt;", so each control of each project has its own entry.
	/// </summary>
	class PersistentDirectoryStore:IPersistentDirectoriesManager
	{
		ProjectConfiguration project;
		public PersistentDirectoryStore(ProjectConfiguration a)
		{
			project=a;
		}
		public static string FindAutomationId(FrameworkElement a)
		{
			try
			{
				// The search walks up the visual tree to the first non-empty AutomationId.
				// Reaching the root, or any exception, gives null.
				for(var v=a;v!=null;v=VisualTreeHelper.GetParent(v)as FrameworkElement)
				{
					var v0=AutomationProperties.GetAutomationId(v);
					if(!string.IsNullOrEmpty(v0))
						return v0;
				}
			}
			catch
			{
			}
			return null;
		}
		string GetKey(FrameworkElement a)
		{
			return project.ProjectSettings?.SavedFileName + ":" + FindAutomationId(a);
		}
		public void SetDefaultDirectory(FrameworkElement b,string a)
		{
			CommonGUIPreferences.Instance.RememberPath(this.GetKey(b),a,true);
		}
		public string TryGetDefaultDirectory(FrameworkElement a)
		{
			return CommonGUIPreferences.Instance.TryGetPath(this.GetKey(a),null);
		}
	}
}
