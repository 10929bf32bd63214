/*
 * Describes one of the debugged program's modules to the IDE's debugger through IDebugModule2.
 * GetInfo fills only the fields the IDE asks for in dwFields and marks each filled one in
 * dwValidFields. Name and load address come from any module; path, size and the symbols flag come
 * only from a shared library, and the path only when it is known.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// A module of the debugged program (the program or a shared library GDB lists) as the IDE's
/// module list and call stack show it; GDBDebugEngine.GetOrCreateModule keeps one for each.
/// </summary>
internal class DebugModule : ComHelperBase, IDebugModule2
{
	readonly VisualGDBExtensibility.IDebugModule m_Module;

	public DebugModule(VisualGDBExtensibility.IDebugModule module)
	{
		m_Module = module;
	}

	public int GetInfo(enum_MODULE_INFO_FIELDS dwFields, MODULE_INFO[] pinfo)
	{
		var info = new MODULE_INFO();
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_NAME) != 0)
		{
			info.m_bstrName = m_Module.ShortName;
			info.dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_NAME;
		}
		// A requested field that cannot be filled stays unmarked in dwValidFields, so the IDE
		// treats it as absent.
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_URL) != 0 && m_Module is GdbDebugger.SharedLibrary2 library && library.Path != null)
		{
			info.m_bstrUrl = library.Path;
			info.dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_URL;
		}
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS) != 0)
		{
			info.m_addrLoadAddress = m_Module.StartAddress;
			info.dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_LOADADDRESS;
		}
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_SIZE) != 0 && m_Module is GdbDebugger.SharedLibrary2 sized)
		{
			info.m_dwSize = (uint)sized.Size;
			info.dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_SIZE;
		}
		// The symbols flag is reported only for a library GDB lists as loaded.
		if ((dwFields & enum_MODULE_INFO_FIELDS.MIF_FLAGS) != 0 && m_Module is GdbDebugger.SharedLibrary2 loaded && loaded.IsLoaded)
		{
			info.m_dwModuleFlags = enum_MODULE_FLAGS.MODULE_FLAG_SYMBOLS;
			info.dwValidFields |= enum_MODULE_INFO_FIELDS.MIF_FLAGS;
		}

		// Only the first entry of the caller's array is written.
		pinfo[0] = info;
		return VSConstants.S_OK;
	}

	public int ReloadSymbols_Deprecated(string pszUrlToSymbols, out string pbstrDebugMessage)
	{
		pbstrDebugMessage = null;
		return VSConstants.E_NOTIMPL;
	}
}
