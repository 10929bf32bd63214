/*
 * Drives a shell combo box through two commands. The list command returns display strings for the
 * host's items. The selection command either receives the user's choice and maps it back to its
 * item, or reports the host's current item as text. Enablement follows the host's state and
 * refreshes on its Changed event, and the derived set adds a reload command with its own
 * availability.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;

internal class BaseMenuCommandSet
{
    readonly CommandHost _Controller;
    readonly protected OleMenuCommand selectionCommand;
    readonly protected OleMenuCommand listCommand;
    readonly Dictionary<string, object> _Candidates = new Dictionary<string, object>();

    public BaseMenuCommandSet(CommandHost ctl, CommandGroup selectionCommandId, CommandGroup listCommandId)
    {
        _Controller = ctl;
        selectionCommand = new OleMenuCommand(OnActivateMenuCommand, new CommandID(typeof(CommandGroup).GUID, (int)selectionCommandId));
        // "$" declares that the command accepts an argument, so the shell can pass the combo text
        // in InValue.
        selectionCommand.ParametersDescription = "$";
        listCommand = new OleMenuCommand(OnListMenuCommand,
            new CommandID(typeof(CommandGroup).GUID, (int) listCommandId));

        UpdateEnabled();
        _Controller.Changed += OnAvailabilityParametersChanged;
    }
    
    void UpdateEnabled()
    {
        var state = _Controller.State;
        selectionCommand.Enabled = (state == CommandState.Enabled);
        selectionCommand.Visible = (state != CommandState.Hidden);
    }

    void OnActivateMenuCommand(object sender, EventArgs e)
    {
        if (!(e is OleMenuCmdEventArgs eventArgs))
            return;

        // An input value is a selection: a label from the last list maps back to its item, and
        // anything else, such as typed text, goes to the host as given. Without input, a non-null
        // OutValue requests the current item's text.
        if (eventArgs.InValue != null)
        {
            var input = _Candidates.GetOrDefault(eventArgs.InValue.ToString()) ?? eventArgs.InValue;
            _Controller.Current = input;
        }
        else
        {
            if (eventArgs.OutValue != IntPtr.Zero)
            {
                var current = _Controller.Current;
                if (current != null)
                    Marshal.GetNativeVariantForObject(current.ToString(), eventArgs.OutValue);
            }
        }
    }

    string[] ListItems()
    {
        var candidates = _Controller.Items ?? new object[0];

        // Labels map to items only for the most recent list, because each request rebuilds the
        // map.
        _Candidates.Clear();

        var result = new string[candidates.Length];
        

        for (int i = 0; i < candidates.Length; i ++)
        {
            result[i] = candidates[i].ToString();
            // Repeated labels get a numeric suffix, so three items all shown as "A" become "A", "A
            // (#2)" and "A (#3)". If no free suffix exists up to 999, the plain label is kept and
            // its map entry points to the later item.
            if (_Candidates.ContainsKey(result[i]))
            {
                for (int j = 2; j < 1000; j++)
                {
                    var s = $"{result[i]} (#{j})";
                    if (!_Candidates.ContainsKey(s))
                    {
                        result[i] = s;
                        break;
                    }
                }                        
            }
            _Candidates[result[i]] = candidates[i];
        }

        return result;
    }

    void OnListMenuCommand(object sender, EventArgs e)
    {
        if (!(e is OleMenuCmdEventArgs evtArgs) || evtArgs.OutValue == IntPtr.Zero)
            return;
        
        // The string array is written to OutValue as a native variant for the shell's drop-down.
        Marshal.GetNativeVariantForObject(ListItems(), evtArgs.OutValue);
    }

    public virtual MenuCommand[] MenuCommands => new MenuCommand[] {selectionCommand, listCommand};
    
    void OnAvailabilityParametersChanged(object sender, EventArgs e)
    {
        UpdateEnabled();
    }
}

internal class SingleMenuCommandSet : BaseMenuCommandSet
{
    readonly MenuCommand reloadCommand;
    readonly MenuHost _Controller;
    
    public SingleMenuCommandSet(MenuHost ctl, CommandGroup selectionCommandId, CommandGroup listCommandId, CommandGroup reloadCommandId) : base(ctl, selectionCommandId, listCommandId)
    {
        this._Controller = ctl;
        this.reloadCommand = new MenuCommand(OnReloadCommand, new CommandID(typeof(CommandGroup).GUID, (int)reloadCommandId));
        // This call resolves to this class's own UpdateEnabled, which sets only the reload
        // command. The base constructor already set the selection command.
        this.UpdateEnabled();
        // Each class keeps a separate handler: Changed updates the selection command, and
        // ReloadAvailabilityChanged updates the reload command.
        _Controller.ReloadAvailabilityChanged += OnAvailabilityParametersChanged;
    }

    private void UpdateEnabled()
    {
        var state = _Controller.ReloadAvailabilityStatus;
        this.reloadCommand.Enabled = state == CommandState.Enabled;
        this.reloadCommand.Visible = state != CommandState.Hidden;
    }

    void OnReloadCommand(object sender, EventArgs e)
    {
        try
        {
            // Reload failures are reported rather than propagated into the shell's command
            // dispatch.
            _Controller.ReloadState();
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    /// <summary>
    /// The reload command is appended so it is registered alongside the base pair.
    /// </summary>
    public override MenuCommand[] MenuCommands => base.MenuCommands.AppendSlow(reloadCommand).ToArray();

    void OnAvailabilityParametersChanged(object sender, EventArgs e)
    {
        UpdateEnabled();
    }
}
