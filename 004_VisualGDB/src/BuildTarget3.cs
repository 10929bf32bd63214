using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// A VC project as the backend sees it: its project file, the IVCProject the IDE hands in (null
/// outside the IDE), the active "Configuration|Platform" and the per-configuration properties that
/// the project file stores in its conditioned PropertyGroup elements.
/// </summary>
public class BuildTarget3
{
	const string MSBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

	readonly IVCProject _VCProject;
	XmlDocument _Document;
	bool _Modified;

	public BuildTarget3(string projectFilePath, IVCProject vcProject = null)
	{
		if (projectFilePath == null)
			throw new ArgumentNullException(nameof(projectFilePath));
		ProjectFilePath = Path.GetFullPath(projectFilePath);
		_VCProject = vcProject;
	}

	public string ProjectFilePath { get; }

	public virtual string Name => _VCProject?.Name ?? Path.GetFileNameWithoutExtension(ProjectFilePath);

	public virtual IVCProject VCProject => _VCProject;

	/// <summary>
	/// The object that the IDE's project exposes for automation: for a project that the package
	/// loads itself (a CMake or Vitis project), the project model (a CMakeProjectModel); null
	/// outside the IDE.
	/// </summary>
	public virtual object GetExposedObject() => _VCProject?.Object;

	/// <summary>
	/// The full paths of the project's files with the extension (".natvis" gives the Natvis files
	/// that the debugger loads); none outside the IDE.
	/// </summary>
	public string[] CollectAllFilesWithExtension(string extension)
	{
		return (_VCProject?.AllFileObjects ?? new IProjectFile[0])
			.Select(f => f.FullPath)
			.Where(p => p != null && p.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
			.ToArray();
	}

	/// <summary>
	/// The configuration ("Configuration|Platform") of the project as the IDE holds it; null when
	/// the IDE has no such configuration (or no project is handed in), or an exception with
	/// throwIfMissing.
	/// </summary>
	public IProjectDescriptor GetProjectDescriptor(string configuration, bool throwIfMissing)
	{
		IVCConfiguration cfg = _VCProject?.Configurations?.FirstOrDefault(c => c.NameIncludingPlatform == configuration);
		if (cfg == null)
		{
			if (throwIfMissing)
				throw new Exception("Configuration " + configuration + " not found in " + ProjectFilePath);
			return null;
		}
		return new ProjectDescriptor(this, cfg);
	}

	/// <summary>
	/// The configurations of the project as the IDE holds them, in its order; none when no project
	/// is handed in.
	/// </summary>
	public IProjectDescriptor[] Configurations => (_VCProject?.Configurations ?? new IVCConfiguration[0]).Select(c => (IProjectDescriptor)new ProjectDescriptor(this, c)).ToArray();

	/// <summary>
	/// One configuration of the project; a VC project has no run-time configuration of its own
	/// (Device), as a virtual project has.
	/// </summary>
	class ProjectDescriptor : IProjectDescriptor
	{
		public ProjectDescriptor(BuildTarget3 target, IVCConfiguration configuration)
		{
			Target = target;
			Configuration = configuration;
		}

		public BuildTarget3 Target { get; }

		public IVCConfiguration Configuration { get; }

		public ConfigurationIdentifier Config => new ConfigurationIdentifier(Configuration.Name, Configuration.PlatformName);

		public string Name => Configuration.NameIncludingPlatform;

		public DeviceInfo Device => null;

		public string[] ListSources() => (Target._VCProject?.AllFileObjects ?? new IProjectFile[0]).Select(f => f.FullPath).Where(p => p != null).ToArray();

		/// <summary>
		/// Throws when the configuration has left the project (removed in the IDE meanwhile).
		/// </summary>
		public void Validate()
		{
			if (Target._VCProject?.Configurations?.Contains(Configuration) != true)
				throw new Exception("Configuration " + Name + " no longer exists in " + Target.ProjectFilePath);
		}
	}

	string _ActiveConfiguration;

	/// <summary>
	/// The active configuration in the "Configuration|Platform" form that IVCConfiguration.NameIncludingPlatform
	/// uses. Until one is set, the first configuration that the project file lists is active.
	/// </summary>
	public virtual string ActiveConfiguration
	{
		get => _ActiveConfiguration ?? ConfigurationNames.FirstOrDefault();
		set => _ActiveConfiguration = value;
	}

	/// <summary>
	/// The settings file of the configuration ("Configuration|Platform"; the active one when null):
	/// the file that its VisualGDBSettingsFile property names (relative to the project directory),
	/// else "&lt;project name&gt;-&lt;configuration&gt;.vgdbsettings" beside the project file.
	/// </summary>
	public virtual VisualGDB.ProjectSettingsFileInfo GetSettingsFileInfo(string configuration = null)
	{
		configuration = configuration ?? ActiveConfiguration;
		string projectDir = Path.GetDirectoryName(ProjectFilePath);
		string settingsFile = configuration == null ? null : GetPropertyValue(configuration, "VisualGDBSettingsFile");
		if (string.IsNullOrEmpty(settingsFile))
		{
			if (configuration == null)
				return new VisualGDB.ProjectSettingsFileInfo(null, ProjectFilePath);
			string configurationName = configuration.Split('|')[0];
			settingsFile = Path.GetFileNameWithoutExtension(ProjectFilePath) + "-" + configurationName + ".vgdbsettings";
		}
		return new VisualGDB.ProjectSettingsFileInfo(Path.Combine(projectDir, settingsFile), ProjectFilePath);
	}

	XmlDocument Document
	{
		get
		{
			if (_Document == null)
			{
				var doc = new XmlDocument { PreserveWhitespace = true };
				doc.Load(ProjectFilePath);
				_Document = doc;
			}
			return _Document;
		}
	}

	XmlNamespaceManager CreateNamespaceManager()
	{
		var nsManager = new XmlNamespaceManager(Document.NameTable);
		nsManager.AddNamespace("prj", MSBuildNamespace);
		return nsManager;
	}

	/// <summary>
	/// The "Configuration|Platform" names of the project's ProjectConfiguration items, in file order.
	/// </summary>
	public string[] ConfigurationNames
	{
		get
		{
			var result = new List<string>();
			foreach (XmlElement item in Document.DocumentElement.SelectNodes("prj:ItemGroup/prj:ProjectConfiguration[@Include]", CreateNamespaceManager()))
				result.Add(item.GetAttribute("Include"));
			return result.ToArray();
		}
	}

	static string MakeCondition(string configuration) => string.Format("'$(Configuration)|$(Platform)'=='{0}'", configuration);

	static bool ConditionMatches(string condition, string configuration)
	{
		// Visual Studio writes the condition with varying spaces around '=='.
		return string.Equals(condition.Replace(" ", ""), MakeCondition(configuration).Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
	}

	IEnumerable<XmlElement> GetApplicableGroups(string configuration)
	{
		foreach (XmlElement group in Document.DocumentElement.SelectNodes("prj:PropertyGroup", CreateNamespaceManager()))
		{
			string condition = group.GetAttribute("Condition");
			if (condition == "" || (configuration != null && ConditionMatches(condition, configuration)))
				yield return group;
		}
	}

	/// <summary>
	/// Returns the value that MSBuild would see for the property in the given configuration: the last
	/// definition in an unconditioned PropertyGroup or in one conditioned on that configuration, or null
	/// when the file defines none. A definition with a condition of its own is skipped unless it names
	/// the same configuration.
	/// </summary>
	public string GetPropertyValue(string configuration, string propertyName)
	{
		string result = null;
		foreach (var group in GetApplicableGroups(configuration))
			foreach (XmlNode node in group.ChildNodes)
			{
				if (!(node is XmlElement element) || element.LocalName != propertyName)
					continue;
				string condition = element.GetAttribute("Condition");
				if (condition != "" && (configuration == null || !ConditionMatches(condition, configuration)))
					continue;
				result = element.InnerText;
			}
		return result;
	}

	/// <summary>
	/// Stores the property in the PropertyGroup conditioned on the configuration (created after the last
	/// PropertyGroup when the file has none). The file is written by Save().
	/// </summary>
	public void SetPropertyValue(string configuration, string propertyName, string value)
	{
		if (configuration == null)
			throw new ArgumentNullException(nameof(configuration));

		XmlElement group = null;
		foreach (XmlElement candidate in Document.DocumentElement.SelectNodes("prj:PropertyGroup[@Condition]", CreateNamespaceManager()))
			if (ConditionMatches(candidate.GetAttribute("Condition"), configuration) && candidate.GetAttribute("Label") == "")
				group = candidate;

		if (group == null)
		{
			group = Document.CreateElement("PropertyGroup", MSBuildNamespace);
			group.SetAttribute("Condition", MakeCondition(configuration));
			var lastGroup = Document.DocumentElement.SelectNodes("prj:PropertyGroup", CreateNamespaceManager()).OfType<XmlElement>().LastOrDefault();
			if (lastGroup != null)
				Document.DocumentElement.InsertAfter(group, lastGroup);
			else
				Document.DocumentElement.AppendChild(group);
		}

		var element = group.ChildNodes.OfType<XmlElement>().LastOrDefault(e => e.LocalName == propertyName && e.GetAttribute("Condition") == "");
		if (element == null)
		{
			element = Document.CreateElement(propertyName, MSBuildNamespace);
			group.AppendChild(element);
		}

		if (element.InnerText != value)
		{
			element.InnerText = value ?? "";
			_Modified = true;
		}
	}

	/// <summary>
	/// Writes the properties changed through SetPropertyValue back to the project file; a project
	/// without changes is left untouched.
	/// </summary>
	public virtual void Save()
	{
		if (!_Modified)
			return;
		Document.Save(ProjectFilePath);
		_Modified = false;
	}

	/// <summary>
	/// Opens an edit of the project's files (the .vcxproj items and the folders of its .filters
	/// file); the edits are written when the context is disposed. The description names the edit
	/// for the IDE's undo history and is not stored in the files.
	/// </summary>
	public virtual IProjectEditContext BeginEdit(string description)
	{
		return new EditContext(this);
	}

	string FiltersFilePath => ProjectFilePath + ".filters";

	/// <summary>
	/// Files are items of the project file whose Include is relative to the project directory;
	/// folders are filters of the .filters file ("Source Files\sub"). Headers become ClInclude
	/// items, C/C++/assembler sources ClCompile and anything else None, unless the caller names the
	/// item type.
	/// </summary>
	class EditContext : IProjectEditContext
	{
		readonly BuildTarget3 _Target;
		readonly XmlDocument _Filters;
		readonly string _ProjectDir;
		bool _FiltersModified;
		ProjectPackageInformation? _PackageInformation;

		public EditContext(BuildTarget3 target)
		{
			_Target = target;
			FullProjectPath = target.ProjectFilePath;
			_ProjectDir = Path.GetDirectoryName(FullProjectPath);
			_Filters = new XmlDocument { PreserveWhitespace = true };
			if (File.Exists(target.FiltersFilePath))
				_Filters.Load(target.FiltersFilePath);
			else
				_Filters.AppendChild(_Filters.CreateElement("Project", MSBuildNamespace)).Attributes.Append(_Filters.CreateAttribute("ToolsVersion")).Value = "4.0";
			RootFolder = new FolderContext(this, null);
			CategorizedFolders = new GalleRio.SourceAndHeaderFolders(new FolderContext(this, "Source Files"), new FolderContext(this, "Header Files"));
		}

		public GalleRio.SourceAndHeaderFolders CategorizedFolders { get; }
		public IProjectFolderEditContext RootFolder { get; }
		public string FullProjectPath { get; }

		public void AddFile(string relativePath) => RootFolder.AddFile(relativePath);

		public bool ContainsFileWithName(string fileName) => Items(_Target.Document).Any(e => string.Equals(Path.GetFileName(e.GetAttribute("Include")), fileName, StringComparison.OrdinalIgnoreCase));

		public void ReplaceFile(string oldRelativePath, string newRelativePath)
		{
			foreach (var doc in new[] { _Target.Document, _Filters })
				foreach (var e in Items(doc).Where(e => string.Equals(e.GetAttribute("Include"), oldRelativePath, StringComparison.OrdinalIgnoreCase)))
				{
					e.SetAttribute("Include", newRelativePath);
					Touch(doc);
				}
		}

		/// <summary>
		/// Stored as the project's properties (ToolchainID, BSP_ID, ...) when the edit ends; unset fields leave theirs.
		/// </summary>
		public void SetPackageInformation(ProjectPackageInformation info) => _PackageInformation = info;

		/// <summary>
		/// The edit writes the files directly in any case, so there is nothing to defer.
		/// </summary>
		public void RequestOfflineUpdate()
		{
		}

		public void Dispose()
		{
			if (_PackageInformation is ProjectPackageInformation info)
				foreach (var cfg in _Target.ConfigurationNames)
					foreach (var f in typeof(ProjectPackageInformation).GetFields())
						if (f.GetValue(info) is string value)
							_Target.SetPropertyValue(cfg, f.Name, value);
			_Target.Save();
			if (_FiltersModified)
				_Filters.Save(_Target.FiltersFilePath);
		}

		static IEnumerable<XmlElement> Items(XmlDocument doc) => doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(g => g.LocalName == "ItemGroup")
			.SelectMany(g => g.ChildNodes.OfType<XmlElement>()).Where(e => e.HasAttribute("Include")).ToList();

		void Touch(XmlDocument doc)
		{
			if (doc == _Filters)
				_FiltersModified = true;
			else
				_Target._Modified = true;
		}

		static XmlElement AddItem(XmlDocument doc, string itemType, string include)
		{
			var group = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(g => g.LocalName == "ItemGroup" && g.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == itemType));
			if (group == null)
				group = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("ItemGroup", MSBuildNamespace));
			var item = (XmlElement)group.AppendChild(doc.CreateElement(itemType, MSBuildNamespace));
			item.SetAttribute("Include", include);
			return item;
		}

		static void AddChild(XmlElement parent, string name, string value, string configuration = null)
		{
			var e = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name, MSBuildNamespace));
			if (configuration != null)
				e.SetAttribute("Condition", MakeCondition(configuration));
			e.InnerText = value;
		}

		static string GetItemType(string path)
		{
			switch (Path.GetExtension(path).ToLowerInvariant())
			{
			case ".h":
			case ".hh":
			case ".hpp":
			case ".hxx":
				return "ClInclude";
			case ".c":
			case ".cc":
			case ".cpp":
			case ".cxx":
			case ".s":
			case ".asm":
				return "ClCompile";
			default:
				return "None";
			}
		}

		internal void AddFile(string filter, string relativePath, string itemType, bool exclude, GalleRio.AdvancedFileConfiguration cfg)
		{
			RemoveFile(filter, relativePath);
			itemType = itemType ?? GetItemType(relativePath);
			var item = AddItem(_Target.Document, itemType, relativePath);
			if (exclude)
				AddChild(item, "ExcludedFromBuild", "true");
			foreach (var setting in cfg?.Settings ?? new List<GalleRio.ConditionalSetting>())
				AddChild(item, setting.SettingName, setting.SettingValue, setting.ConfigurationName);
			Touch(_Target.Document);
			if (filter != null)
			{
				EnsureFilter(filter);
				AddChild(AddItem(_Filters, itemType, relativePath), "Filter", filter);
				Touch(_Filters);
			}
		}

		internal string MakeRelative(string fullPath) => NativePath.GetRelativePath2(_ProjectDir, fullPath, false) ?? fullPath;

		void EnsureFilter(string filter)
		{
			int slash = filter.LastIndexOf('\\');
			if (slash > 0)
				EnsureFilter(filter.Substring(0, slash));
			if (Items(_Filters).Any(e => e.LocalName == "Filter" && string.Equals(e.GetAttribute("Include"), filter, StringComparison.OrdinalIgnoreCase)))
				return;
			AddChild(AddItem(_Filters, "Filter", filter), "UniqueIdentifier", Guid.NewGuid().ToString("B"));
		}

		static string FilterOf(XmlElement filterItem) => filterItem.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "Filter")?.InnerText;

		/// <summary>
		/// Removes the items of the folder (filter; null for the root) that match: with subfolders,
		/// also those of the folders under it, and the filter entries of the folder and its subfolders.
		/// </summary>
		internal void RemoveItems(string filter, Func<string, bool> include, bool subfolders)
		{
			bool InFolder(string f) => string.Equals(f, filter, StringComparison.OrdinalIgnoreCase)
				|| (subfolders && f != null && (filter == null || f.StartsWith(filter + "\\", StringComparison.OrdinalIgnoreCase)));

			var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var e in Items(_Filters))
			{
				bool match = e.LocalName == "Filter" ? subfolders && filter != null && InFolder(e.GetAttribute("Include"))
					: InFolder(FilterOf(e)) && include(e.GetAttribute("Include"));
				if (!match)
					continue;
				if (e.LocalName != "Filter")
					removed.Add(e.GetAttribute("Include"));
				e.ParentNode.RemoveChild(e);
				Touch(_Filters);
			}
			var filtered = new HashSet<string>(Items(_Filters).Where(e => e.LocalName != "Filter").Select(e => e.GetAttribute("Include")), StringComparer.OrdinalIgnoreCase);
			foreach (var e in Items(_Target.Document))
			{
				string name = e.GetAttribute("Include");
				if (e.LocalName == "ProjectConfiguration" || !(removed.Contains(name) || (filter == null && !filtered.Contains(name) && include(name))))
					continue;
				e.ParentNode.RemoveChild(e);
				Touch(_Target.Document);
			}
		}

		void RemoveFile(string filter, string relativePath) => RemoveItems(filter, n => string.Equals(n, relativePath, StringComparison.OrdinalIgnoreCase), false);
	}

	class FolderContext : IProjectFolderEditContext, GalleRio.IProjectFolderEditContext
	{
		readonly EditContext _Edit;
		readonly string _Filter;

		public FolderContext(EditContext edit, string filter)
		{
			_Edit = edit;
			_Filter = filter;
		}

		public void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false) => _Edit.AddFile(_Filter, relativePath, explicitItemType, excludeFromAllConfigurations, null);

		public void AddFileByFullPath(string fullPath, GalleRio.AdvancedFileConfiguration cfg = null) => _Edit.AddFile(_Filter, _Edit.MakeRelative(fullPath), null, false, cfg);

		public IProjectFolderEditContext AddFolder(string folderName, string filter = null) => new FolderContext(_Edit, _Filter == null ? folderName : _Filter + "\\" + folderName);

		GalleRio.IProjectFolderEditContext GalleRio.IProjectFolderEditContext.AddFolder(string folderName, string filter) => (FolderContext)AddFolder(folderName, filter);

		public void RemoveFileByName(string relativePath) => _Edit.RemoveItems(_Filter, n => string.Equals(Path.GetFileName(n), Path.GetFileName(relativePath), StringComparison.OrdinalIgnoreCase), false);

		public void RemoveSubfolderByName(string name) => _Edit.RemoveItems(_Filter == null ? name : _Filter + "\\" + name, n => true, true);

		/// <summary>
		/// The folder then holds exactly the given files (its subfolders stay); a path with project
		/// variables is stored in its unexpanded form.
		/// </summary>
		public void ReplaceContents(GalleRio.FlexibleFileReference[] files)
		{
			_Edit.RemoveItems(_Filter, n => true, false);
			foreach (var f in files)
				_Edit.AddFile(_Filter, f.UnexpandedFormIfRelevant ?? _Edit.MakeRelative(f.ExpandedFullPath), null, false, f.AdditionalConfiguration);
		}
	}
}
