/*
 * Builds two shell menu commands that let the user pick an operating system for a new project from
 * a list. The list command hands the shell the display names. The main command receives the chosen
 * name, maps it back to its object and stores that in ctx.PendingProjectCreationSelection, or
 * reports the current selection when queried. Visibility and enabled state follow ctx.CurrentMode
 * and are refreshed on each solution-change notification.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MeldeTia.Tools;

class DynamicMenuBase
{
	private readonly IMenuHost ctx;

	protected Microsoft.VisualStudio.Shell.OleMenuCommand mainCommand, listCommand;
	/// <summary>
	/// Maps display names to objects; rebuilt each time the name list is requested and read when a
	/// chosen name must be turned back into its object.
	/// </summary>
	Dictionary<string, object> mapOSProjectNameToOSRelevantObject = new Dictionary<string, object>();

	public DynamicMenuBase(IMenuHost _ctx,
		CommandIds commandCreateOSProject,
		CommandIds commandAddExistingOSProject)
	{
		ctx = _ctx;
		mainCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(CreateProjectMenuItem_Invoke, new System.ComponentModel.Design.CommandID(typeof(CommandIds).GUID, (int)commandCreateOSProject));
		// The "$" parameters description lets the command receive an argument through InValue.
		mainCommand.ParametersDescription = "$";
		listCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(AddExistingProjectMenuItem_Invoke, new System.ComponentModel.Design.CommandID(typeof(CommandIds).GUID, (int)commandAddExistingOSProject));

		UpdateAddExistingProjectMenuItem();

		ctx.NotifyOfChangesToOpenSolution += ctx_NotifyOfChangesToOpenSolution;
	}

	void UpdateAddExistingProjectMenuItem()
	{
		var mode = ctx.CurrentMode;
		// Enabled only with an open solution; hidden only while the mode is Unknown.
		mainCommand.Enabled = mode == ItemState.OpenSolution;
		mainCommand.Visible = mode != ItemState.Unknown;
	}

	void CreateProjectMenuItem_Invoke(object sender, EventArgs e)
	{
		Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs ev = e as Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs;
		if (ev == null)
			return;

		// A non-null InValue is a selection: a known name becomes its object, and an unknown one
		// is stored as given. Otherwise the call is a query, and the current selection's text is
		// written to OutValue.
		if (ev.InValue != null)
		{
			object objSelection = mapOSProjectNameToOSRelevantObject.GetOrDefault(ev.InValue.ToString());
			ctx.PendingProjectCreationSelection = objSelection ?? ev.InValue;
		}
		else
		{
			var sel = ctx.PendingProjectCreationSelection;
			if (sel != null && ev.OutValue != IntPtr.Zero)
				Marshal.GetNativeVariantForObject(sel.ToString(), ev.OutValue);
		}
	}

	private string[] GetSelectableOperatingSystemNames()
	{
		object[] os = ctx.SelectableOperatingSystems ?? new object[0];
		mapOSProjectNameToOSRelevantObject.Clear();
		string[] result = new string[os.Length];
		for (int i = 0; i < os.Length; i++)
		{
			result[i] = os[i].ToString();
			// Duplicate names get a suffix starting at 2, so two objects both shown as "X" become
			// "X" and "X (#2)". If suffixes 2 to 999 are all taken, the name stays as it is and
			// the later object replaces the earlier one in the map.
			if (mapOSProjectNameToOSRelevantObject.ContainsKey(result[i]))
			{
				for (int idx = 2; idx < 1000; idx++)
				{
					string id = string.Format("{0} (#{1})", result[i], idx);
					if (mapOSProjectNameToOSRelevantObject.ContainsKey(id))
						continue;
					result[i] = id;
					break;
				}
			}
			mapOSProjectNameToOSRelevantObject[result[i]] = os[i];
		}
		return result;
	}

	void AddExistingProjectMenuItem_Invoke(object sender, EventArgs e)
	{
		Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs ev = e as Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs;
		if (ev == null)
			return;

		// The names are written as an array into the caller's variant only when OutValue is
		// supplied.
		if (ev.OutValue != IntPtr.Zero)
			Marshal.GetNativeVariantForObject(GetSelectableOperatingSystemNames(), ev.OutValue);
	}

	public virtual System.ComponentModel.Design.MenuCommand[] MenuCommands
	{
		get
		{
			System.ComponentModel.Design.MenuCommand[] defaultCommands = new Microsoft.VisualStudio.Shell.OleMenuCommand[]
			{
				mainCommand,
				listCommand
			};
			return defaultCommands;
		}
	}

	void ctx_NotifyOfChangesToOpenSolution(object sender, EventArgs e)
	{
		UpdateAddExistingProjectMenuItem();
	}
}
