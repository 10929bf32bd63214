/*
 * Exposes a VisualGDB project node through the EnvDTE Project automation interface, so automation
 * clients can read its name, path, kind and items and reach its configuration manager. Most
 * members read straight from the wrapped ProjectNode or from its BusinessObject's project file
 * path. Unsupported setters and Delete throw, and several optional DTE members return null. Two
 * values are built on first use and then kept in fields: the ProjectItems collection rooted at the
 * node's RootNode, and the ConfigurationManager obtained from the extensibility service.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// An implementation of the EnvDTE/Project interface that calls into VisualGDB's internal project objects.
/// </summary>
[ComVisible(true)]
public partial class ProjectAutomation : EnvDTE.Project, ISupportVSProperties
{
	private DTE _dte;
	private ProjectItemsCollection _projects;
	private ConfigurationManager _configManager;
	/// <summary>
	/// Wrapped project node; Object hands it out, and ProjectItemAutomation.Open casts it back to
	/// ProjectNode.
	/// </summary>
	private readonly ProjectNode impl;
	internal ProjectAutomation(DTE dte, ProjectNode impl)
	{
		DTE = dte;
		this.impl = impl;
	}

	public void SaveAs(string FileName)
	{
		// Both save methods write through the node's SaveProjectElement.
		impl.SaveProjectElement();
	}

	public void Save(string FileName = "")
	{
		impl.SaveProjectElement();
	}

	public void Delete()
	{
		throw new UnimplementedException();
	}

	/// <summary>
	/// Both names derive from the project file path, e.g. "C:\src\App.proj" gives Name "App" and
	/// FileName "App.proj".
	/// </summary>
	public string Name { get => Path.GetFileNameWithoutExtension(impl.BusinessObject.ProjectFilePath); set => throw new UnimplementedException(); }
	public string FileName { get => Path.GetFileName(impl.BusinessObject.ProjectFilePath); }

	public bool IsDirty { get => impl.IsPersistent; set => throw new UnimplementedException(); }

	public Projects Collection => null;

	public DTE DTE { get => _dte; private set => _dte = value; }

	/// <summary>
	/// Guid.ToString() yields the GUID without braces.
	/// </summary>
	public string Kind => impl.projectGuid.ToString();

	public ProjectItems ProjectItems
	{
		get
		{
			// Created once; the root collection lists RootNode's children and reports this project
			// as its Parent.
			if (_projects == null)
				_projects = new ProjectItemsCollection(this, impl.RootNode, this);
			return _projects;
		}
	}

	public Properties Properties => null;
	public string UniqueName => impl.GetCurrentProjectName();

	public object Object => impl;

	public object Extender => null;

	public object ExtenderNames => null;

	public string ExtenderCATID => null;
	public string FullName => impl.BusinessObject.ProjectFilePath;

	public bool Saved { get => !impl.IsPersistent; set => throw new UnimplementedException(); }

	/// <summary>
	/// The value comes from GetConfigManager, run through AppHost.Invoke.
	/// </summary>
	public ConfigurationManager ConfigurationManager => AppHost.Invoke<ConfigurationManager>(GetConfigManager);
	public Globals Globals => null;
	public EnvDTE.ProjectItem ParentProjectItem => null;
	public CodeModel CodeModel => null;

	public object get_Extender(string ExtenderName)
	{
		return null;
	}

	public void NotifyPropertiesDelete()
	{
	}

	private ConfigurationManager GetConfigManager()
	{
		// The manager is looked up only once; later calls return the cached instance.
		if (_configManager == null)
		{
			// The local impl shadows the field, so this.impl below is the project node passed as
			// the hierarchy.
			var impl = this.impl.GetService2<EnvDTE.IVsExtensibility, IVsExtensibility3>();

			if (impl == null)
				throw new InvalidOperationException();

			// ThrowOnFailure turns a negative HRESULT into an exception; VSITEMID_ROOT asks for
			// the manager of the project root.
			ErrorHandler.ThrowOnFailure(impl.GetConfigMgr(this.impl, VSConstants.VSITEMID_ROOT, out var configMgr));

			if (configMgr == null)
				throw new InvalidOperationException();

			_configManager = (EnvDTE.ConfigurationManager)configMgr;
		}

		return _configManager;
	}
}
