/*
 * Acts as the browse object for a hierarchy node, supplying property pages from a BrowseNode and a
 * configuration provider for the node. When the node is the hierarchy's active item reference,
 * configuration requests go straight to the owning ProjectNode. For any other node, the nested
 * ConfigProvider wraps the project's provider and replaces each IVsCfg it returns with a
 * ConfigEntry carrying the same page source. Wrappers are cached per inner configuration so
 * repeated queries return the same object, and each entry fetches its pages lazily. Adding,
 * renaming or deleting configurations and platforms throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using System.Linq;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

[ComVisible(true)]
public class ProjectConfigurationNode : ObjectDescriptor, ISpecifyPropertyPages, IVsGetCfgProvider, IVsSpecifyProjectDesignerPages, EnvDTE80.IInternalExtenderProvider, IVsBrowseObject, IManagedPropertyHost
{
	private readonly HierarchyNode2 _node;
	public readonly BrowseNode PageSource;

	private ConfigProvider _configurationProvider;

	internal ProjectConfigurationNode(HierarchyNode2 node, BrowseNode pageSource) : base(pageSource.GetOwner())
	{
		_node = node;
		PageSource = pageSource;
	}

	public IServiceProvider ServiceProvider
	{
		get
		{
			// The site is taken from the owner hierarchy of the wrapped node through GetSite's out
			// parameter.
			_node.Owner.GetSite(out IServiceProvider site);
			return site;
		}
	}

	public string Name => host.Name;

	public void GetPages(CAUUID[] pPages)
	{
		PropertyPageEntry[] pages = PageSource?.GetPages();
		// pPages[0] is written only when at least one page exists, each entry contributing its
		// page type's GUID; with no pages the caller's struct is left as it was.
		if (pages?.Length > 0)
			pPages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(pages.Select(p => p.PageType.GUID).ToArray());
	}

	public int GetCfgProvider(out IVsCfgProvider provider)
	{
		var parentNode = _node.Owner.ActiveItemReference;
		// The active item reference must belong to a ProjectNode; otherwise this throws instead of
		// returning an HRESULT.
		if (!(parentNode.Owner is ProjectNode csProject))
			throw new Exception($"Cannot get configuration provider for a hierarchy node that does not have a valid associated ProjectNode");

		// The active item itself gets the project's own provider unwrapped; any other node gets a
		// wrapper, created once and reused, with 0 (S_OK) returned.
		if (_node.Equals(parentNode))
			return csProject.GetCfgProvider(out provider);
		else
		{
			if (_configurationProvider == null)
				_configurationProvider = new ConfigProvider(csProject.ConfigProvider, this);

			provider = _configurationProvider;
			return 0;
		}
	}

	public int GetProjectDesignerPages(CAUUID[] pages)
	{
		throw new NotImplementedException();
	}

	public object GetExtenderNames(string szCategoryName, object oExternalObject)
	{
		throw new NotImplementedException();
	}

	public object GetExtender(string szCategoryName, string szName, object oExternalObject, EnvDTE.IExtenderSite pSiteProvider, int iCookie)
	{
		throw new NotImplementedException();
	}

	public bool CanExtend(string szCategoryName, string szName, object oExternalObject)
	{
		throw new NotImplementedException();
	}

	public int GetProjectItem(out IVsHierarchy hierarchyNode, out uint uniqueItemId)
	{
		// Maps this browse object back to its item: the owner hierarchy plus the node's Index as
		// the item id.
		hierarchyNode = _node.Owner;
		uniqueItemId = _node.Index;
		return 0;
	}

	/// <summary>
	/// If no page type matches, FirstOrDefault yields null and reading .Page throws, unless the
	/// entry type is a struct.
	/// </summary>
	public object GetService(Type serviceType)
	{
		return PageSource?.GetPages()
			?.FirstOrDefault(g => g.PageType == serviceType).Page;
	}

	/// <summary>
	/// Forwards read queries to the project's provider and swaps each returned configuration for a
	/// ConfigEntry, so callers see this node's property pages on every configuration.
	/// </summary>
	private class ConfigProvider : IVsCfgProvider2, IVsCfgProvider
	{
		private readonly global::ConfigProvider _Impl;
		private readonly ProjectConfigurationNode _provider;

		/// <summary>
		/// Keyed by the inner IVsCfg, so asking twice for the same configuration returns the same
		/// ConfigEntry instance.
		/// </summary>
		private Dictionary<IVsCfg, ConfigEntry> _WrapperMap = new Dictionary<IVsCfg, ConfigEntry>();

		public ConfigProvider(global::ConfigProvider impl, ProjectConfigurationNode provider)
		{
			_Impl = impl; _provider = provider;
		}

		private ConfigEntry TranslateConfigList(IVsCfg pCfg)
		{
			// A null configuration passes through as null; any object other than a ProjectCfg
			// throws.
			if (pCfg == null)
				return null;
			if (!(pCfg is global::ConfigProvider.ProjectCfg vp))
				throw new Exception("Configuration object returned by ProjectConfigurationManager is not an instance of ConfigurationWrapper");

			if (!_WrapperMap.TryGetValue(pCfg, out var rs))
				rs = _WrapperMap[pCfg] = new ConfigEntry(vp, _provider.PageSource);
			return rs;
		}


		#region IVsCfgProvider Members

		public int GetCfgs(uint celt, IVsCfg[] rgpcfg, uint[] pcActual, uint[] pdwCfgFlags)
		{
			// The first flag is cleared before delegating, so it reads 0 unless the inner provider
			// sets it.
			if (pdwCfgFlags != null)
				pdwCfgFlags[0] = 0;
			int res = _Impl.GetCfgs(celt, rgpcfg, pcActual, pdwCfgFlags);
			// Translation runs only on success. For example, if the inner call fills two slots of
			// a three-slot array, slots 0 and 1 become ConfigEntry wrappers and slot 2 stays null.
			if(res >= 0)
				for (int i = 0; rgpcfg != null && i < rgpcfg.Length; i++)
					rgpcfg[i] = TranslateConfigList(rgpcfg[i]);
			return res;
		}

		public int GetCfgNames(uint celt, string[] rgbstrCfgNames, uint[] pcActual)
		{
			return _Impl.GetCfgNames(celt, rgbstrCfgNames, pcActual);
		}

		public int GetPlatformNames(uint celt, string[] rgbstrPlatformNames, uint[] pcActual)
		{
			return _Impl.GetPlatformNames(celt, rgbstrPlatformNames, pcActual);
		}

		public int GetCfgOfName(string pszCfgName, string pszPlatformName, out IVsCfg ppCfg)
		{
			int hr;
			hr = _Impl.GetCfgOfName(pszCfgName, pszPlatformName, out var cfg);
			// On failure the out value is cleared and the inner HRESULT returned; any non-negative
			// result is reported as 0.
			if (hr < 0)
			{
				ppCfg = null;
				return hr;
			}

			ppCfg = TranslateConfigList(cfg);
			return 0;
		}

		public int AddCfgsOfCfgName(string pszCfgName, string pszCloneCfgName, int fPrivate)
		{
			throw new NotSupportedException();
		}

		public int RenameCfgsOfCfgName(string pszOldName, string pszNewName)
		{
			throw new NotSupportedException();
		}

		public int AddCfgsOfPlatformName(string pszPlatformName, string pszClonePlatformName)
		{
			throw new NotSupportedException();
		}

		public int DeleteCfgsOfPlatformName(string pszPlatformName)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region IVsCfgProvider2 Members

		public int GetSupportedPlatformNames(uint celt, string[] rgbstrPlatformNames, uint[] pcActual)
		{
			return GetPlatformNames(celt, rgbstrPlatformNames, pcActual);
		}

		public int GetCfgProviderProperty(int propid, out object pvar)
		{
			// pvar starts as false, so ids not listed below also yield false, and the method
			// returns S_OK for every id.
			pvar = false;
			__VSCFGPROPID option = (__VSCFGPROPID)propid;
			switch (option)
			{
				case __VSCFGPROPID.VSCFGPROPID_IntrinsicExtenderCATID:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsPrivateCfgs:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformDelete:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsPlatformAdd:
					pvar = false;
					break;
				case __VSCFGPROPID.VSCFGPROPID_SupportsCfgRename:
					pvar = false;
					break;
			}

			return VSConstants.S_OK;
		}

		public int AdviseCfgProviderEvents(IVsCfgProviderEvents pCPE, out uint pdwCookie)
		{
			// The sink is not stored; a fixed cookie of 1 is returned and Unadvise accepts any
			// cookie.
			pdwCookie = 1;
			return VSConstants.S_OK;
		}

		public int UnadviseCfgProviderEvents(uint dwCookie)
		{
			return VSConstants.S_OK;
		}

		public int OpenProjectCfg(string pszDisplayName, out IVsProjectCfg ppProjectCfg)
		{
			throw new UnimplementedException();
		}

		public int GetCfgCount(out int cfgs)
		{
			throw new UnimplementedException();
		}

		public int GetProjectCfgProperty(string property, out object pvar)
		{
			throw new UnimplementedException();
		}

		public int DeleteCfgsOfCfgName(string pszCfgName)
		{
			throw new NotSupportedException();
		}
		#endregion

		/// <summary>
		/// Wraps one project configuration, forwarding its name and debug or release flags while
		/// supplying property pages from the BrowseNode.
		/// </summary>
		class ConfigEntry : IVsCfg, ISpecifyPropertyPages, IManagedPropertyHost
		{
			private global::ConfigProvider.ProjectCfg _inner;
			private BrowseNode _pageSource;
			private PropertyPageEntry[] _PropertyPages;
			public ConfigEntry(global::ConfigProvider.ProjectCfg inner, BrowseNode pageSource) { _inner = inner; _pageSource = pageSource; }
			public int get_DisplayName(out string pbstrDisplayName)
			{
				return _inner.get_DisplayName(out pbstrDisplayName);
			}

			public int get_IsDebugOnly(out int pfIsDebugOnly)
			{
				return _inner.get_IsDebugOnly(out pfIsDebugOnly);
			}

			public int get_IsReleaseOnly(out int pfIsReleaseOnly)
			{
				return _inner.get_IsReleaseOnly(out pfIsReleaseOnly);
			}


			public IServiceProvider ServiceProvider => _inner.ServiceProvider;

			private void EnsurePages()
			{
				// Pages are read from the BrowseNode on first need and the array is reused
				// afterwards.
				if (_PropertyPages == null)
					_PropertyPages = _pageSource.GetPages();
			}

			public void GetPages(CAUUID[] pPages)
			{
				EnsurePages();
				var pp = _PropertyPages;
				if (pp?.Length > 0)
					pPages[0] = PackageUtilities.CreateCAUUIDFromGuidArray(pp.Select(c => c.PageType.GUID).ToArray());
			}

			public object GetService(Type serviceType)
			{
				EnsurePages();
				return _PropertyPages?.FirstOrDefault(g => g.PageType == serviceType).Page;
			}
		}
	}
}
