using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;

internal class UnimplementedException : NotImplementedException
{
	public UnimplementedException()
	{
	}
}

/// <summary>
/// Maps shell command ids to CommandId. Any id not listed maps to CommandId.None.
/// </summary>
internal static class CommandMap
{
	public static CommandId MapStd2K(VSConstants.VSStd2KCmdID id)
	{
		CommandId result;
		switch (id)
		{
			case VSConstants.VSStd2KCmdID.COMPILE:
				result = CommandId.Compile;
				break;
			case VSConstants.VSStd2KCmdID.PROJSTARTDEBUG:
				result = CommandId.StartDebugging;
				break;
			case VSConstants.VSStd2KCmdID.PROJSTEPINTO:
				result = CommandId.StepInto;
				break;
			default:
				result = CommandId.None;
				break;
		}
		return result;
	}

	public static CommandId MapStd97(VSConstants.VSStd97CmdID id)
	{
		CommandId result;
		switch (id)
		{
			case VSConstants.VSStd97CmdID.AddExistingItem:
				result = CommandId.AddExistingItem;
				break;
			case VSConstants.VSStd97CmdID.AddNewItem:
				result = CommandId.AddNewItem;
				break;
			case VSConstants.VSStd97CmdID.Copy:
				result = CommandId.Copy;
				break;
			case VSConstants.VSStd97CmdID.Cut:
				result = CommandId.Cut;
				break;
			case VSConstants.VSStd97CmdID.GotoDefn:
				result = CommandId.GoToDefinition;
				break;
			case VSConstants.VSStd97CmdID.NewFolder:
				result = CommandId.NewFolder;
				break;
			case VSConstants.VSStd97CmdID.Paste:
				result = CommandId.Paste;
				break;
			case VSConstants.VSStd97CmdID.PropSheetOrProperties:
				result = CommandId.Properties;
				break;
			case VSConstants.VSStd97CmdID.Rename:
				result = CommandId.Rename;
				break;
			default:
				result = CommandId.None;
				break;
		}
		return result;
	}
}

/// <summary>
/// Cookies start at 1 and increase with each Advise, so 0 is never handed out. Unadvise with an
/// unknown cookie does nothing.
/// </summary>
internal class CallbackRegistry<_CallbackType> where _CallbackType : class
{
	private Dictionary<uint, _CallbackType> callbacks = new Dictionary<uint, _CallbackType>();
	private uint nextCookie = 1;

	public int Advise(_CallbackType callback, out uint cookie)
	{
		callbacks[nextCookie] = callback;
		cookie = nextCookie++;
		return VSConstants.S_OK;
	}

	public int Unadvise(uint cookie)
	{
		callbacks.Remove(cookie);
		return VSConstants.S_OK;
	}

	public _CallbackType[] Callbacks
	{
		// Returns a snapshot, so a callback may advise or unadvise during iteration without
		// breaking the loop.
		get { return callbacks.Values.ToArray(); }
	}
}
