/*
 * Represents one analyzed project node as an EnvDTE ProjectItem. Name, kind and path are read from
 * the wrapped AnalysisResult. Open shows the item in an editor window through the owning
 * ProjectNode's document tracker. Children are exposed as a ProjectItemsCollection built on first
 * access. Saving, removing, deleting and most state queries throw NotImplementedException.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using Window = EnvDTE.Window;

internal class ProjectItemAutomation : EnvDTE.ProjectItem
{
	EnvDTE.ProjectItems _projects;
	private readonly AnalysisResult _file;
	private EnvDTE.Project _project;
	/// <summary>
	/// The project parameter is typed ProjectAutomation and the setter is private, so the cast in
	/// ProjectItems always holds.
	/// </summary>
	public ProjectItemAutomation(ProjectAutomation project, AnalysisResult file, EnvDTE.ProjectItems projects)
	{
		_file = file;
		Collection = projects;
		ContainingProject = project;
	}

	public bool SaveAs(string NewFileName)
	{
		throw new System.NotImplementedException();
	}

	public Window Open(string ViewKind = EnvDTE.Constants.vsViewKindPrimary)
	{
		// The cast works because ProjectAutomation.Object returns its ProjectNode.
		var project = (ProjectNode)ContainingProject.Object;
		// ViewKind is a braced GUID string such as "{...}"; the braces are trimmed before parsing.
		// The item is located by the id the project assigns to this AnalysisResult, and its window
		// is activated.
		var window = project.documentTracker.OpenDocument(new HierarchyNode2(project, project.GetItemId(_file)), _file.GetCanonicalName(), ItemOpener.WindowShowMode.Activate, false, new System.Guid(ViewKind.Trim('{', '}')), null);
		// Converts the shell window frame into the EnvDTE Window that automation callers expect.
		return Microsoft.VisualStudio.Shell.VsShellUtilities.GetWindowObject(window);
	}

	public void Remove()
	{ 
		throw new System.NotImplementedException();
	}

	public void ExpandView()
	{
		throw new System.NotImplementedException();
	}

	public void Save(string FileName = "")
	{
		throw new System.NotImplementedException();
	}

	public void Delete()
	{
		throw new System.NotImplementedException();
	}

	public bool IsDirty { get => throw new System.NotImplementedException(); set => throw new System.NotImplementedException(); }

	/// <summary>
	/// The index is ignored: each item reports one file, its canonical path, matching FileCount of
	/// 1.
	/// </summary>
	public string get_FileNames(short index)
	{
		return _file.GetCanonicalName().Path;
	}

	public short FileCount => 1;

	public string Name { get => _file.Label; set => throw new System.NotImplementedException(); }
	public EnvDTE.ProjectItems Collection { get => _projects; private set => _projects = value; }

	public Properties Properties => throw new System.NotImplementedException();

	public DTE DTE => ContainingProject.DTE;

	public string Kind => _file.GetItemType().ToString();

	EnvDTE.ProjectItems _subItems;
	public EnvDTE.ProjectItems ProjectItems
	{
		get
		{
			// Built once; the nested collection lists this file's children and reports this item
			// as its Parent.
			if (_subItems == null)
				_subItems = new ProjectItemsCollection((ProjectAutomation)ContainingProject, _file, this);
			return _subItems;
		}
	}

	public bool get_IsOpen(string ViewKind = EnvDTE.Constants.vsViewKindAny)
	{
		throw new System.NotImplementedException();
	}

	public object Object => _file;

	public object get_Extender(string ExtenderName)
	{
		return null;
	}

	public object ExtenderNames => null;

	public string ExtenderCATID => null;
	public bool Saved { get => throw new System.NotImplementedException(); set => throw new System.NotImplementedException(); }

	public EnvDTE.ConfigurationManager ConfigurationManager => throw new System.NotImplementedException();

	public FileCodeModel FileCodeModel => throw new System.NotImplementedException();

	public EnvDTE.Document Document => throw new System.NotImplementedException();

	public EnvDTE.Project SubProject => null;

	public EnvDTE.Project ContainingProject { get => _project; private set => _project = value; }
}
