/*
 * Exposes the package's own project hierarchy to Visual Studio's property-page, configuration and
 * DTE automation interfaces by wrapping existing objects. ProjectBrowseObject answers page and
 * configuration-provider requests for one hierarchy node. For a node other than the hierarchy's
 * active item, it hands out a ConfigProviderWrapper that forwards to the project's ConfigManager
 * and re-wraps each returned configuration in a cached ConfigurationItem, whose pages are
 * instantiated per configuration name on first use. AutomationProject and ProjectItemAdapter
 * present the ProjectNode and its AnalysisResult items through EnvDTE's Project and ProjectItem,
 * each building its child ProjectItemsCollection lazily.
 */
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
/// Browse object for a single hierarchy node. The property page GUIDs it reports come from
/// nodeProperties, and GetService hands back the live page instance whose pageType matches the
/// requested type.
/// </summary>
[ComVisible(true)]
public class ProjectBrowseObject : ProjectNodeBase, ISpecifyPropertyPages, IVsGetCfgProvider, IVsSpecifyProjectDesignerPages, IInternalExtenderProvider, IVsBrowseObject, IServiceHost
{
	HierarchyNode2 Node;
	public readonly BrowseObject nodeProperties;

	public Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider
	{
		// Queries the node's hierarchy for its site on every read; nothing is cached here.
		get
		{
			Microsoft.VisualStudio.OLE.Interop.IServiceProvider sp;
			Node.Hierarchy.GetSite(out sp);
			return sp;
		}
	}
	public string Name
	{
		get
		{
			return Descriptor.Name;
		}
	}

	/// <summary>
	/// The base class receives the model's descriptor, so Name always reflects that descriptor
	/// rather than anything stored on the node.
	/// </summary>
	internal ProjectBrowseObject(HierarchyNode2 node, BrowseObject model) : base(model.GetDescriptor())
	{
		Node = node;
		nodeProperties = model;
	}

	public void GetPages(Microsoft.VisualStudio.OLE.Interop.CAUUID[] pPages)
	{
		// When nodeProperties is null or yields no pages, pPages[0] is left untouched; the caller
		// must still pass an array with at least one slot.
		var pages = nodeProperties?.getProjectSettingsPages();
		if (pages?.Length > 0)
			pPages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(pages.Select(i => i.pageType.GUID).ToArray());
	}

	ConfigProviderWrapper cfgWrapper;

	/// <summary>
	/// Throws unless the active item's hierarchy is a ProjectNode. If this node is that active
	/// item, the request goes straight to the ProjectNode; otherwise a single wrapper is built on
	/// first call and reused. The wrapper keeps the ConfigManager taken on that first call, even if
	/// the active item changes later.
	/// </summary>
	public int GetCfgProvider(out IVsCfgProvider p)
	{
		var pn = Node.Hierarchy.ActiveItemReference;

		if (!(pn.Hierarchy is ProjectNode))
			throw new Exception("Cannot get configuration provider for a hierarchy node that does not have a valid associated ProjectNode");

		if (Node.Equals(pn))
			return (pn.Hierarchy as ProjectNode).GetCfgProvider(out p);

		if (cfgWrapper == null)
			cfgWrapper = new ConfigProviderWrapper((pn.Hierarchy as ProjectNode).ProjectConfigurationManager, this);
		p = cfgWrapper;
		return VSConstants.S_OK;
	}

	public int GetProjectDesignerPages(CAUUID[] pPages)
	{
		throw new NotImplementedException();
	}

	public object GetExtenderNames(string CATID, object o)
	{
		throw new NotImplementedException();
	}

	public object GetExtender(string catid, string name, object o, EnvDTE.IExtenderSite site, int cookie)
	{
		throw new NotImplementedException();
	}

	public bool CanExtend(string catid, string name, object o)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Identifies this browse object by the node's own hierarchy and item id.
	/// </summary>
	public int GetProjectItem(out IVsHierarchy pHier, out uint pItemid)
	{
		pHier = Node.Hierarchy;
		pItemid = Node.ItemId;
		return VSConstants.S_OK;
	}

	public object GetService(Type isPoint)
	{
		// Pages are fetched afresh from nodeProperties on each call and matched by exact type
		// equality. A null nodeProperties short-circuits the whole chain and returns null.
		return nodeProperties?.getProjectSettingsPages()?.FirstOrDefault(s => s.pageType == isPoint).instance;
	}

	/// <summary>
	/// Read-only configuration provider. Add, rename and delete calls throw, and every provider
	/// property reports false, so the IDE offers no editing of configurations or platforms.
	/// </summary>
	private class ConfigProviderWrapper : IVsCfgProvider2, IVsCfgProvider
	{
		readonly ConfigManager m_Base;
		readonly ProjectBrowseObject m_Project;
		/// <summary>
		/// Keyed by the IVsCfg object returned from the ConfigManager. Reusing one
		/// ConfigurationItem per configuration keeps its instantiated pages alive across repeated
		/// GetCfgs calls. Entries are never removed.
		/// </summary>
		Dictionary<IVsCfg, ConfigurationItem> m_Wrappers = new Dictionary<IVsCfg, ConfigurationItem>();

		public ConfigProviderWrapper(ConfigManager mgr, ProjectBrowseObject prj) { m_Base = mgr; m_Project = prj; }

		private ConfigurationItem Wrap(IVsCfg cfg)
		{
			// Null passes through unchanged, so empty slots in a result array stay empty; any
			// non-null configuration that is not a ConfigManager.ConfigWrapper throws.
			if (cfg == null)
				return null;
			var wrapper = cfg as ConfigManager.ConfigWrapper;
			if (wrapper == null)
				throw new Exception("Configuration object returned by ProjectConfigurationManager is not an instance of ConfigurationWrapper");

			ConfigurationItem res;
			if (!m_Wrappers.TryGetValue(cfg, out res))
				res = m_Wrappers[cfg] = new ConfigurationItem(wrapper, m_Project.nodeProperties);

			return res;
		}

		public int GetCfgs(uint celt, IVsCfg[] rgpcfg, uint[] pdwCfgNamesAc, uint[] pdwCfgFlags)
		{
			if (pdwCfgFlags != null)
				pdwCfgFlags[0] = 0;

			var result = m_Base.GetCfgs(celt, rgpcfg, pdwCfgNamesAc, pdwCfgFlags);

			// Only on a success HRESULT is every slot of rgpcfg rewrapped, including slots beyond
			// celt. For example, a count query with celt 0 and a null array skips the loop
			// entirely.
			if (result >= 0)
			{
				for (int i = 0; rgpcfg != null && i < rgpcfg.Length; i++)
					rgpcfg[i] = Wrap(rgpcfg[i]);
			}

			return result;
		}

		public int GetCfgNames(uint celt, string[] rgbstrCfgName, uint[] pdwCfgNames)
		{
			return m_Base.GetCfgNames(celt, rgbstrCfgName, pdwCfgNames);
		}

		public int GetPlatformNames(uint celt, string[] rgbstrPlatformName, uint[] pdwPlatformNames)
		{
			return m_Base.GetPlatformNames(celt, rgbstrPlatformName, pdwPlatformNames);
		}

		public int GetCfgOfName(string bstrCfgName, string bstrPlatformName, out IVsCfg ppIVsCfg)
		{
			// A failing HRESULT from the base is returned as is with a null result; any success
			// code is normalised to S_OK after wrapping.
			var result = m_Base.GetCfgOfName(bstrCfgName, bstrPlatformName, out var cfg);
			if (result < 0)
			{
				ppIVsCfg = null;
				return result;
			}
			ppIVsCfg = Wrap(cfg);
			return VSConstants.S_OK;
		}

		public int AddCfgsOfCfgName(string bstrCfgName, string szCloneCfgName, int fPrivate)
		{
			throw new NotSupportedException();
		}

		public int RenameCfgsOfCfgName(string szOldCfgName, string szNewCfgName)
		{
			throw new NotSupportedException();
		}

		public int AddCfgsOfPlatformName(string bstrPlatformName, string szClonePlatformName)
		{
			throw new NotSupportedException();
		}

		public int DeleteCfgsOfPlatformName(string bstrPlatformName)
		{
			throw new NotSupportedException();
		}

		public int GetSupportedPlatformNames(uint celt, string[] rgbstrPlatformName, uint[] pcActual)
		{
			// Supported platforms are reported as exactly the platforms that already exist.
			return GetPlatformNames(celt, rgbstrPlatformName, pcActual);
		}

		public int GetCfgProviderProperty(int propid, out object pvar)
		{
			// The default of false also covers any property id not listed in the switch, and S_OK
			// is returned for all of them.
			pvar = false;
			switch ((__VSCFGPROPID)propid)
			{
				case __VSCFGPROPID.VSCFGPROPID_SupportsCfgAdd:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsCfgDelete:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsCfgRename:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformAdd:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformDelete:
					pvar = false;
					break;
			}
			return VSConstants.S_OK;
		}

		public int AdviseCfgProviderEvents(IVsCfgProviderEvents pCPE, out uint pdwCookie)
		{
			// The sink is not stored and no events are ever raised; the fixed cookie only lets the
			// caller later unadvise without error.
			pdwCookie = 1;
			return VSConstants.S_OK;
		}

		public int UnadviseCfgProviderEvents(uint dwCookie)
		{
			return VSConstants.S_OK;
		}

		public int OpenCfg(string a, out IVsProjectCfg p)
		{
			throw new NotSupportedError();
		}

		public int GetCfgCount(out int p)
		{
			throw new NotSupportedError();
		}

		public int GetCfgPropertyValue(string strCfgName, out object a)
		{
			throw new NotSupportedError();
		}

		public int DeleteCfgsOfCfgName(string szCfgName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Per-configuration view that forwards display name and debug/release flags to the wrapped
		/// configuration. It supplies property pages instantiated for that configuration's name.
		/// </summary>
		private class ConfigurationItem : IVsCfg, ISpecifyPropertyPages, IServiceHost
		{
			ConfigManager.ConfigWrapper m_Base;
			BrowseObject m_Project;
			PageInfo[] m_PageInstances;

			public ConfigurationItem(ConfigManager.ConfigWrapper cfg, BrowseObject prj)
			{
				m_Base = cfg;
				m_Project = prj;
			}

			public int get_DisplayName(out string p)
			{
				return m_Base.get_DisplayName(out p);
			}

			public int get_IsDebugOnly(out int p)
			{
				return m_Base.get_IsDebugOnly(out p);
			}

			public int get_IsReleaseOnly(out int p)
			{
				return m_Base.get_IsReleaseOnly(out p);
			}

			public Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider => m_Base.ServiceProvider;
			private void EnsurePageInstancesInitialized()
			{
				// Pages are instantiated once, on the first GetPages or GetService call. If
				// instantiation yields null, the next call tries again.
				if (m_PageInstances == null)
					m_PageInstances = m_Project.instantiateProjectSettingsPages(m_Base.ConfigurationName);
			}
			public void GetPages(CAUUID[] p)
			{
				EnsurePageInstancesInitialized();
				if (m_PageInstances?.Length > 0)
					p[0] = PackageUtilities.CreateCAUUIDFromGuidArray(m_PageInstances.Select(i => i.pageType.GUID).ToArray());
			}

			public object GetService(Type isPoint)
			{
				EnsurePageInstancesInitialized();
				// Matches the requested type exactly against the pages already instantiated for
				// this configuration.
				return m_PageInstances?.FirstOrDefault(s => s.pageType == isPoint).instance;
			}
		}
	}
}

/// <summary>
/// EnvDTE view of a ProjectNode. Many members return null or throw NotSupportedError, so automation
/// clients only get names, paths, items and the configuration manager.
/// </summary>
[ComVisible(true)]
public class AutomationProject : EnvDTE.Project, ISupportVSProperties
{
	private EnvDTE.DTE _DTE;
	private EnvDTE.ConfigurationManager _CfgMgr;
	private readonly ProjectNode _ProjectNode;
	private ProjectItemsCollection _ProjectItems;

	internal AutomationProject(EnvDTE.DTE dte, ProjectNode node)
	{
		_DTE = dte;
		_ProjectNode = node;
	}

	public void SaveAs(string NewFileName)
	{
		// The new file name is ignored; saving always goes through ProjectNode.SaveAs().
		_ProjectNode.SaveAs();
	}

	public void Save(string FileName = "")
	{
		// Same as SaveAs: FileName is not used.
		_ProjectNode.SaveAs();
	}

	public void Delete()
	{
		throw new NotSupportedError();
	}

	public string Name
	{
		get
		{
			// Derived from the project file path, so a file at C:\p\Demo.proj yields "Demo" while
			// FileName yields "Demo.proj".
			return Path.GetFileNameWithoutExtension(_ProjectNode.ProjectFile.GetFullPath());
		}
		set
		{
			throw new NotSupportedError();
		}
	}

	public string FileName
	{
		get
		{
			return Path.GetFileName(_ProjectNode.ProjectFile.GetFullPath());
		}
	}

	public bool IsDirty
	{
		get
		{
			// Reads FileChangesIgnored, while Saved returns its negation, so the two properties
			// always disagree.
			return _ProjectNode.FileChangesIgnored;
		}
		set
		{
			throw new NotSupportedError();
		}
	}

	public Projects Collection
	{
		get
		{
			return null;
		}
	}

	public EnvDTE.DTE DTE
	{
		get
		{
			return _DTE;
		}
		private set
		{
			_DTE = value;
		}
	}

	public string Kind
	{
		get
		{
			// The cast requires the ProjectNode to also be a ProjectHierarchy; the GUID is
			// formatted with Guid's default ToString.
			return ((ProjectHierarchy)_ProjectNode).projectGuid.ToString();
		}
	}

	public ProjectItems ProjectItems
	{
		get
		{
			// Created once, rooted at the project's RootNode, with this project acting as both
			// owner and parent.
			if (_ProjectItems == null)
				_ProjectItems = new ProjectItemsCollection(this, _ProjectNode.RootNode, this);

			return _ProjectItems;
		}
	}

	public EnvDTE.Properties Properties
	{
		get
		{
			return null;
		}
	}

	public string UniqueName
	{
		get
		{
			return _ProjectNode.GetUniqueName();
		}
	}

	public object Object
	{
		get
		{
			return _ProjectNode;
		}
	}

	public object Extender
	{
		get
		{
			return null;
		}
	}

	public object ExtenderNames
	{
		get
		{
			return null;
		}
	}

	public string ExtenderCATID
	{
		get
		{
			return null;
		}
	}

	public string FullName
	{
		get
		{
			return _ProjectNode.ProjectFile.GetFullPath();
		}
	}

	public bool Saved
	{
		get
		{
			return !_ProjectNode.FileChangesIgnored;
		}
		set
		{
			throw new NotSupportedError();
		}
	}

	public EnvDTE.ConfigurationManager ConfigurationManager
	{
		get
		{
			// Construction runs through ExtensibilityHelper.Invoke; CreateCfgMgr does the lookup
			// and the caching.
			return ExtensibilityHelper.Invoke<EnvDTE.ConfigurationManager>(CreateCfgMgr);
		}
	}

	EnvDTE.ConfigurationManager CreateCfgMgr()
	{
		// Asks the IVsExtensibility3 service for the configuration manager of the project as a
		// whole, via VSITEMID_NIL. A missing service or a null result throws
		// InvalidOperationException, and a failing HRESULT throws through ErrorHandler. Only a
		// successful result is cached.
		if (_CfgMgr == null)
		{
			var ext = _ProjectNode.GetService2<EnvDTE.IVsExtensibility, IVsExtensibility3>();
			if (ext == null)
				throw new InvalidOperationException();

			ErrorHandler.ThrowOnFailure(ext.GetConfigMgr(_ProjectNode, VSConstants.VSITEMID_NIL, out var cfgMgr));

			if (cfgMgr == null)
				throw new InvalidOperationException();

			_CfgMgr = (EnvDTE.ConfigurationManager)cfgMgr;
		}
		return _CfgMgr;
	}

	public EnvDTE.Globals Globals
	{
		get
		{
			return null;
		}
	}

	public ProjectItem ParentProjectItem
	{
		get
		{
			return null;
		}
	}

	public CodeModel CodeModel
	{
		get
		{
			return null;
		}
	}

	public object get_Extender(string ExtenderName)
	{
		return null;
	}

	public void NotifyPropertiesDelete()
	{
	}
}

/// <summary>
/// Adapts one AnalysisResult to EnvDTE.ProjectItem. Name, Kind, file path, child items and Open
/// work; most other members throw NotImplementedException.
/// </summary>
internal class ProjectItemAdapter : ProjectItem
{
	private readonly AnalysisResult _ProjectItem;
	private ProjectItems _Collection;
	private ProjectItemsCollection _ProjectItems;
	private EnvDTE.Project _ContainingProject;

	public ProjectItemAdapter(AutomationProject prj, AnalysisResult pin, ProjectItems pis)
	{
		_ProjectItem = pin;
		Collection = pis;
		ContainingProject = prj;
	}

	public bool SaveAs(string NewFileName)
	{
		throw new NotImplementedException();
	}

	public EnvDTE.Window Open(string ViewKind = "{00000000-0000-0000-0000-000000000000}")
	{
		// ContainingProject.Object is the ProjectNode for any AutomationProject, and the
		// constructor only accepts one, so this cast holds. The item id is looked up from the
		// AnalysisResult, the document tracker opens it, and the returned frame is turned into a
		// DTE window. Braces are stripped from ViewKind before it is parsed as a Guid.
		var node = (ProjectNode)ContainingProject.Object;
		return VsShellUtilities.GetWindowObject(node.documentTracker.OpenDocument(new HierarchyNode2(node, node.GetItemId(_ProjectItem)), _ProjectItem.GetFileInfo(), DocumentManager.OpenMode.Default, false, new Guid(ViewKind.Trim(new[] { '{', '}' })), null));
	}

	public void Remove()
	{
		throw new NotImplementedException();
	}

	public void ExpandView()
	{
		throw new NotImplementedException();
	}

	public void Save(string FileName = "")
	{
		throw new NotImplementedException();
	}

	public void Delete()
	{
		throw new NotImplementedException();
	}

	public bool IsDirty
	{
		get
		{
			throw new NotImplementedException();
		}
		set
		{
			throw new NotImplementedException();
		}
	}

	public string get_FileNames(short index)
	{
		// The index is ignored; with FileCount fixed at 1, there is only ever this one path.
		return _ProjectItem.GetFileInfo().FullPath;
	}

	public short FileCount
	{
		get
		{
			return 1;
		}
	}

	public string Name
	{
		get
		{
			return _ProjectItem.Label;
		}
		set
		{
			throw new NotImplementedException();
		}
	}

	public ProjectItems Collection
	{
		get
		{
			return _Collection;
		}
		private set
		{
			_Collection = value;
		}
	}

	public EnvDTE.Properties Properties
	{
		get
		{
			throw new NotImplementedException();
		}
	}

	public EnvDTE.DTE DTE
	{
		get
		{
			return ContainingProject.DTE;
		}
	}

	public string Kind
	{
		get
		{
			// Kind comes from the item's own type GUID, not from a fixed DTE kind.
			return _ProjectItem.GetTypeGuid().ToString();
		}
	}

	public ProjectItems ProjectItems
	{
		get
		{
			// Created once on first access, with the AnalysisResult as root and this adapter as
			// parent. The cast cannot fail because the constructor requires an AutomationProject.
			if (_ProjectItems == null)
				_ProjectItems = new ProjectItemsCollection((AutomationProject)ContainingProject, _ProjectItem, this);

			return _ProjectItems;
		}
	}

	public bool get_IsOpen(string ViewKind = "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}")
	{
		throw new NotImplementedException();
	}

	public object Object
	{
		get
		{
			// Exposes the underlying AnalysisResult, which Open also uses to find the item id.
			return _ProjectItem;
		}
	}

	public object get_Extender(string ExtenderName)
	{
		return null;
	}

	public object ExtenderNames
	{
		get
		{
			return null;
		}
	}

	public string ExtenderCATID
	{
		get
		{
			return null;
		}
	}

	public bool Saved
	{
		get
		{
			throw new NotImplementedException();
		}
		set
		{
			throw new NotImplementedException();
		}
	}

	public EnvDTE.ConfigurationManager ConfigurationManager
	{
		get
		{
			throw new NotImplementedException();
		}
	}

	public FileCodeModel FileCodeModel
	{
		get
		{
			throw new NotImplementedException();
		}
	}

	public Document Document
	{
		get
		{
			throw new NotImplementedException();
		}
	}

	public EnvDTE.Project SubProject
	{
		get
		{
			return null;
		}
	}

	public EnvDTE.Project ContainingProject
	{
		get
		{
			return _ContainingProject;
		}
		private set
		{
			_ContainingProject = value;
		}
	}
}
