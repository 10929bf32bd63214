/*
 * Exposes a contiguous range of menu command IDs, starting at the group's own ID, as one dynamic
 * command whose entries are items from the CommandItemSource, found by offset. The shell first
 * calls DynamicItemMatch to record which ID it is asking about. OleStatus and execution then
 * resolve that ID through FindCurrentOption and call Reset, so an unmatched query falls back to
 * the first ID.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;

internal class DynamicVisualGdbCommand : OleMenuCommand
{
    readonly CommandItemSource m_Controller;
    readonly int m_Id;
    readonly int m_Count;
    DateTime _LastHashUpdate;
    DynamicCommandItem[] _Options;

    public override string Text
    {
        get => base.Text;
        set => base.Text = value;
    }

    public DynamicVisualGdbCommand(CommandItemSource ctl, CommandGroup id) : base((sender, e) => (sender as DynamicVisualGdbCommand)?.OnExecute(e),
        new CommandID(typeof(CommandGroup).GUID, (int) id))
    {
        this.m_Controller = ctl;
        m_Id = (int) id;
        // A null count becomes 0, so no ID passes the range check.
        m_Count = CommandRangeHelper.GetItemCount(id).GetValueOrDefault();
    }

    void OnExecute(EventArgs e)
    {
        try
        {
            FindCurrentOption(CurrentCommandId)?.Execute();
            Reset();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    void Reset()
    {
        MatchedCommandId = 0;
    }

    DynamicCommandItem FindCurrentOption(int id)
    {
        // Example: with a start of 100 and a count of 5, IDs 100 to 104 are accepted and map to
        // indexes 0 to 4.
        if (id < m_Id || id >= m_Id + m_Count)
            return null;

        // The timestamp is renewed on every lookup, so the item list is re-read only after a pause
        // of more than 250 ms between lookups.
        if ((DateTime.Now - _LastHashUpdate).TotalMilliseconds > 250)
            _Options = m_Controller.Items;
        _LastHashUpdate = DateTime.Now;
        
        return _Options?.TryGet(id - m_Id);
    }

    int CurrentCommandId => (MatchedCommandId == 0) ? m_Id : MatchedCommandId;

    public override int OleStatus
    {
        get
        {
            var option = FindCurrentOption(CurrentCommandId);
            Enabled = Visible = option != null;
            Text = option?.ToString() ?? "(inactive VisualGDB command)";
            Reset();
            return base.OleStatus;
        }
    }

    public override bool DynamicItemMatch(int cmdId)
    {
        if (FindCurrentOption(cmdId) == null)
        {
            MatchedCommandId = 0;
            return false;
        }

        MatchedCommandId = cmdId;
        return true;
    }
}
