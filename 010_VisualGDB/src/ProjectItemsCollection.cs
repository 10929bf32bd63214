using System;
using System.IO;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using System.Collections;

/// <summary>
/// Automation collection of a hierarchy node's children. Its parent is either the project or a
/// project item.
/// </summary>
internal class ProjectItemsCollection : ProjectItems, IEnumerable
{
	private AutomationProject _Project;
	private AnalysisResult _ProjectItem;
	private object _Parent;
	private ProjectItem[] _ProjectItems;

	public ProjectItemsCollection(AutomationProject Project, AnalysisResult ProjectItem, object Parent)
	{
		_Project = Project;
		_ProjectItem = ProjectItem;
		_Parent = Parent;
	}

	ProjectItem[] Items
	{
		get
		{
			if (_ProjectItems != null)
				return _ProjectItems;

			// Children are read once on first access and cached, so items added or removed later
			// are not reflected here.
			_ProjectItems = _ProjectItem.Children2.EnsureNotNull().Select(pin => (ProjectItem)new ProjectItemAdapter(_Project, pin, this)).Where(pi => pi != null).ToArray();
			return _ProjectItems;
		}
	}

	public ProjectItem Item(object index)
	{
		// Automation indexes are 1-based: Item(1) returns the first child, and 0 or a value past
		// the end throws. A string such as "2" is converted to a number first.
		return Items[System.Convert.ToInt32(index) - 1];
	}

	public IEnumerator GetEnumerator()
	{
		return Items.GetEnumerator();
	}

	public ProjectItem AddFromFile(string FileName)
	{
		throw new NotImplementedException();
	}

	public ProjectItem AddFromTemplate(string fileName, string Name)
	{
		throw new NotImplementedException();
	}

	public ProjectItem AddFromDirectory(string Directory)
	{
		throw new NotImplementedException();
	}

	public ProjectItem AddFolder(string Name, string Kind = EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
	{
		throw new NotImplementedException();
	}

	public ProjectItem AddFromFileCopy(string FilePath)
	{
		throw new NotImplementedException();
	}

	public object Parent
	{
		get
		{
			return _Parent;
		}
	}

	public int Count
	{
		get
		{
			// A null child list counts as zero.
			return _ProjectItem.Children2?.Count ?? 0;
		}
	}

	public EnvDTE.DTE DTE
	{
		get
		{
			return _Project.DTE;
		}
	}

	public string Kind
	{
		get
		{
			return _ProjectItem.GetTypeGuid().ToString();
		}
	}

	public EnvDTE.Project ContainingProject
	{
		get
		{
			return _Project;
		}
	}
}
