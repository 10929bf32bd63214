/*
 * Lists the children of an AnalysisResult as EnvDTE project items, both for a project root and for
 * a nested item. The wrapper array is built on the first enumeration or indexed access and then
 * reused. Count reads the child list directly instead of building wrappers, and every Add method
 * throws NotImplementedException.
 */
using EnvDTE;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Project = EnvDTE.Project;
using MeldeTia.Tools;

class ProjectItemsCollection : ProjectItems
{
	private ProjectAutomation _project;
	private readonly AnalysisResult _file;
	/// <summary>
	/// The ProjectAutomation for a root collection, or the owning ProjectItemAutomation for a
	/// nested one.
	/// </summary>
	private readonly object _parent;
	private EnvDTE.ProjectItem[] _projects;

	public ProjectItemsCollection(ProjectAutomation project, AnalysisResult file, object parent)
	{
		_project = project;
		_file = file;
		_parent = parent;
	}

	private EnvDTE.ProjectItem[] Projects
	{
		get
		{
			if(_projects==null)
				_projects = _file.Children2.EnsureNotNull().Select(p => new ProjectItemAutomation(_project, p, this)).Where(p=>p!=null).ToArray();
			return _projects;
		}
	}

	public EnvDTE.ProjectItem Item(object index)
	{
		// Indexing is one-based as in EnvDTE collections: Item(1) returns element 0, while Item(0)
		// falls outside the array and throws.
		return Projects[System.Convert.ToInt32(index) - 1];
	}

	public IEnumerator GetEnumerator() => Projects.GetEnumerator();

	public EnvDTE.ProjectItem AddFromFile(string FileName) { throw new System.NotImplementedException(); }

	public EnvDTE.ProjectItem AddFromTemplate(string FileName, string Name) { throw new System.NotImplementedException(); }

	public EnvDTE.ProjectItem AddFromDirectory(string Directory) { throw new System.NotImplementedException(); }

	public EnvDTE.ProjectItem AddFolder(string Name, string Kind = EnvDTE.Constants.vsProjectItemKindPhysicalFolder) { throw new System.NotImplementedException(); }

	public EnvDTE.ProjectItem AddFromFileCopy(string FilePath) { throw new System.NotImplementedException(); }

	public object Parent => _parent;

	public int Count => _file.Children2?.Count ?? 0;

	public DTE DTE => _project.DTE;

	public string Kind => _file.GetItemType().ToString();

	public Project ContainingProject => _project;
}
