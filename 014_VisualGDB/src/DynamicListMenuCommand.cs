/*
 * Serves a variable-length menu list from one OLE command. The shell probes ids with
 * DynamicItemMatch, then reads OleStatus or executes using the matched id. The matched id is reset
 * afterwards, so later queries fall back to the first id. Items come from the provider and are
 * cached between frequent lookups.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;

class DynamicListMenuCommand : OleMenuCommand
{
	private readonly ItemProvider provider;
	private readonly int firstCommandId;
	private readonly int commandCount;
	private DateTime lastRefresh;
	private DynamicMenuItem[] items;

	public override string Text
	{
		get { return base.Text; }
		set { base.Text = value; }
	}

	public DynamicListMenuCommand(ItemProvider provider, CommandGroup group)
		: base((sender, e) => (sender as DynamicListMenuCommand)?.OnExecute(e), new CommandID(typeof(CommandGroup).GUID, (int)group))
	{
		this.provider = provider;
		firstCommandId = (int)group;
		// Number of ids in the group's range; a group with no range gives 0, so FindItem returns
		// null for every id.
		commandCount = CommandRangeInfo.GetRangeLength(group).GetValueOrDefault();
	}

	private void OnExecute(EventArgs e)
	{
		try
		{
			FindItem(CurrentCommandId)?.Execute();
			ResetMatchedCommand();
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	private void ResetMatchedCommand()
	{
		MatchedCommandId = 0;
	}

	private DynamicMenuItem FindItem(int commandId)
	{
		if (commandId < firstCommandId || commandId >= firstCommandId + commandCount)
			return null;

		// Items are re-read only when more than 250 ms have passed since the previous lookup. The
		// timestamp is updated on every call, so lookups at 0, 200 and 400 ms all reuse the list
		// fetched at 0 ms.
		if ((DateTime.Now - lastRefresh).TotalMilliseconds > 250)
			items = provider.Items;

		lastRefresh = DateTime.Now;
		DynamicMenuItem[] currentItems = items;
		if (currentItems == null)
			return null;

		// The id becomes an index: with first id 100, command 102 selects item 2.
		return currentItems.TryGet(commandId - firstCommandId);
	}

	private int CurrentCommandId
	{
		get
		{
			if (MatchedCommandId == 0)
				return firstCommandId;
			return MatchedCommandId;
		}
	}

	public override int OleStatus
	{
		get
		{
			DynamicMenuItem item = FindItem(CurrentCommandId);
			Enabled = Visible = item != null;
			Text = item?.ToString() ?? "(inactive VisualGDB command)";
			ResetMatchedCommand();
			return base.OleStatus;
		}
	}

	public override bool DynamicItemMatch(int cmdId)
	{
		if (FindItem(cmdId) != null)
		{
			MatchedCommandId = cmdId;
			return true;
		}

		MatchedCommandId = 0;
		return false;
	}
}
