/*
 * Holds small helpers shared by the project classes: an exception type derived from
 * NotImplementedException, lookup tables from shell command ids to StandardCommand values, and a
 * cookie-keyed sink registry that ConfigProvider uses for its event and build-status sinks.
 */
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
/// Maps shell command ids to StandardCommand. Any id not listed maps to StandardCommand.None.
/// </summary>
internal static class CommandMap
{
	public static StandardCommand MapStd2K(VSConstants.VSStd2KCmdID id)
	{
		StandardCommand result;
		switch (id)
		{
			case VSConstants.VSStd2KCmdID.COMPILE:
				result = StandardCommand.Compile;
				break;
			case VSConstants.VSStd2KCmdID.PROJSTARTDEBUG:
				result = StandardCommand.StartDebugging;
				break;
			case VSConstants.VSStd2KCmdID.PROJSTEPINTO:
				result = StandardCommand.StepInto;
				break;
			default:
				result = StandardCommand.None;
				break;
		}
		return result;
	}

	public static StandardCommand MapStd97(VSConstants.VSStd97CmdID id)
	{
		StandardCommand result;
		switch (id)
		{
			case VSConstants.VSStd97CmdID.AddExistingItem:
				result = StandardCommand.AddExistingItem;
				break;
			case VSConstants.VSStd97CmdID.AddNewItem:
				result = StandardCommand.AddNewItem;
				break;
			case VSConstants.VSStd97CmdID.Copy:
				result = StandardCommand.Copy;
				break;
			case VSConstants.VSStd97CmdID.Cut:
				result = StandardCommand.Cut;
				break;
			case VSConstants.VSStd97CmdID.GotoDefn:
				result = StandardCommand.GoToDefinition;
				break;
			case VSConstants.VSStd97CmdID.NewFolder:
				result = StandardCommand.NewFolder;
				break;
			case VSConstants.VSStd97CmdID.Paste:
				result = StandardCommand.Paste;
				break;
			case VSConstants.VSStd97CmdID.PropSheetOrProperties:
				result = StandardCommand.Properties;
				break;
			case VSConstants.VSStd97CmdID.Rename:
				result = StandardCommand.Rename;
				break;
			default:
				result = StandardCommand.None;
				break;
		}
		return result;
	}
}

/// <summary>
/// Cookies start at 1 and grow by one per Advise, so the first two sinks get 1 and 2. A removed
/// cookie is not reused, and the same sink advised twice gets two cookies. Unadvising an unknown
/// cookie still returns S_OK.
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
		// Returns a snapshot array, so sinks can be advised or unadvised while a caller iterates.
		get { return callbacks.Values.ToArray(); }
	}
}
