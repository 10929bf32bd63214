/*
 * Builds Visual Studio menu commands that let a combo-style control show and set a value held by a
 * data source, plus a pager that turns one command ID into a run of dynamic items. In
 * MenuCommandPairBase, the list command fills a name-to-object map from the source's items. The
 * value command uses that map to turn a chosen name back into its object, so the list must be
 * queried before a selection can resolve to an object. Enabled and visible states follow the
 * source's kind and are refreshed from its change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;

/// <summary>
/// Pairs a value command with a list command for one data source; only the value command's state is
/// driven by the source kind.
/// </summary>
class MenuCommandPairBase
{
    readonly IDataSource _subscriber;
    protected OleMenuCommand primaryCommand;
    protected OleMenuCommand secondaryCommand;
    /// <summary>
    /// Maps each displayed name to its item; rebuilt on every list query and read when a name comes
    /// back as the new value.
    /// </summary>
    Dictionary<string, object> _nameToObject = new Dictionary<string, object>();

    public MenuCommandPairBase(IDataSource subscriber, CommandIdSource set, CommandIdSource setLocal)
    {
        _subscriber = subscriber;
        // Runs as the invoke handler: the shell passes the selected or typed text in InValue, or
        // asks for the current value through OutValue.
        primaryCommand = new OleMenuCommand(DynamicCommandOnBeforeQueryStatus, new CommandID(typeof(CommandIdSource).GUID, (int)set));
        primaryCommand.ParametersDescription = "$";

        secondaryCommand = new OleMenuCommand(DynamicMenuOptionsBeforeQueryStatus, new CommandID(typeof(CommandIdSource).GUID, (int)setLocal));

        UpdateCommandVisibleState();

        subscriber.Changed += SubscriberVisibleCommandNamesChanged;
    }

    /// <summary>
    /// Enabled only when the kind is None and hidden only when it is Buffer, so any other kind
    /// shows a greyed-out command.
    /// </summary>
    void UpdateCommandVisibleState()
    {
        var state = _subscriber.Kind;

        primaryCommand.Enabled = state == SourceKind.None;
        primaryCommand.Visible = state != SourceKind.Buffer;
    }

    void DynamicCommandOnBeforeQueryStatus(object sender, EventArgs e)
    {
        var args = e as OleMenuCmdEventArgs;
        if (args == null)
            return;

        if(args.InValue != null)
        {
            // A name found in the map is replaced by its item; unknown text, such as a typed
            // value, is stored as given.
            object val = _nameToObject.GetOrDefault(args.InValue.ToString());
            _subscriber.Value = val ?? args.InValue;
        }
        else
        {
            if (args.OutValue != IntPtr.Zero)
            {
                var obj = _subscriber.Value;
                // Writes the value's string form into the caller's VARIANT; a null value leaves
                // OutValue untouched.
                if (obj != null)
                    Marshal.GetNativeVariantForObject(obj.ToString(), args.OutValue);
            }
        }
    }

    /// <summary>
    /// Returns the display names in item order and refills _nameToObject as a side effect.
    /// </summary>
    string[] GetVisibleCommandNames()
    {
        var keys = _subscriber.Items ?? new object[0];
        string[] names;

        _nameToObject.Clear();

        names = new string[keys.Length];
        for(int i = 0; i < keys.Length; i++)
        {
            names[i] = keys[i].ToString();
            // Repeated names get a numbered suffix: items A, A, A become "A", "A (#2)", "A (#3)".
            // If suffixes 2 to 999 are all taken, the plain name is kept and this item replaces
            // the earlier one in the map.
            if(_nameToObject.ContainsKey(names[i]))
                for (int j = 2; j < 1000; j++)
                {
                    var newName = $"{names[i]} (#{j})";
                    if (!_nameToObject.ContainsKey(newName))
                    {
                        names[i] = newName;
                        break;
                    }
                }
            _nameToObject[names[i]] = keys[i];
        }

        return names;
    }

    void DynamicMenuOptionsBeforeQueryStatus(object sender, EventArgs e)
    {
        var args = e as OleMenuCmdEventArgs;
        if (args == null)
            return;

        // The whole name array is marshalled as one VARIANT array into the buffer the shell
        // supplies.
        if(args.OutValue != IntPtr.Zero)
            Marshal.GetNativeVariantForObject(GetVisibleCommandNames(), args.OutValue);
    }

    private void SubscriberVisibleCommandNamesChanged(object sender, EventArgs e)
    {
        UpdateCommandVisibleState();
    }

    public virtual MenuCommand[] Commands
    {
        get
        {
            return new [] {primaryCommand, secondaryCommand };
        }
    }
}

/// <summary>
/// Adds a third command that asks the owner to refresh; it follows the value command's enable and
/// visibility rule, but reads the owner's Owner kind and listens to StatusChanged.
/// </summary>
class SingleMenuCommandPair : MenuCommandPairBase
{
    private readonly MenuCommand cacheCommand;
    private readonly IStatusSource _owner;

    public SingleMenuCommandPair(IStatusSource owner, CommandIdSource set, CommandIdSource setLocal, CommandIdSource setReloadCMake)
        :base(owner,set, setLocal)
    {
        _owner = owner;
        cacheCommand = new MenuCommand(HandleCacheCommand, new CommandID(typeof(CommandIdSource).GUID, (int)setReloadCMake));
        UpdateCacheState();
        _owner.StatusChanged += OnCacheStateChanged;
    }

    private void UpdateCacheState()
    {
        var state = _owner.Owner;
        cacheCommand.Enabled = state == SourceKind.None;
        cacheCommand.Visible = state != SourceKind.Buffer;
    }

    private void HandleCacheCommand(object sender, EventArgs e)
    {
        try
        {
            // Exceptions from Refresh are logged instead of being passed back to the shell.
            _owner.Refresh();
        }
        catch (Exception ex)
        {
            ErrorLog.Report(ex);
        }
    }

    private void OnCacheStateChanged(object sender, EventArgs e)
    {
        UpdateCacheState();
    }

    public override MenuCommand[] Commands => base.Commands.Concat(new[] { cacheCommand }).ToArray();
}

/// <summary>
/// Turns one command ID into commandsCount consecutive dynamic items; each item shows and invokes
/// the entry at its offset in the owner's Items.
/// </summary>
class PagedOleMenuCommand : OleMenuCommand
{
    readonly IRefreshableContainer _owner;
    readonly int menuID;
    readonly int commandsCount;
    DateTime _lastCommandListUpdate;


    IRefreshable[] _cachedShortcuts;

    public override string Text
    {
        get
        {
            return base.Text;
        }
        set
        {
            base.Text = value;
        }
    }
    /// <summary>
    /// The click handler is a lambda on sender because a base constructor call cannot refer to
    /// this; the shell passes the command itself as sender.
    /// </summary>
    public PagedOleMenuCommand(IRefreshableContainer owner, CommandId command)
        : base((sender, e) => (sender as PagedOleMenuCommand)?.OnClick(e), new CommandID(typeof(CommandId).GUID, (int)command))
    {
        _owner = owner;
        menuID = (int)command;
        commandsCount = VisualGDBExtender.GetCommandCount<CommandId>(command).GetValueOrDefault();
    }

    void OnClick(EventArgs args)
    {
        try
        {
            GetCurrentShortcut(CurrentID)?.Refresh();
            ResetDynamicMatch();
        }
        catch(Exception ex)
        {
            ErrorLog.Report(ex);
        }
    }

    void ResetDynamicMatch()
    {
        this.MatchedCommandId = 0;
    }

    IRefreshable GetCurrentShortcut(int id)
    {
        // Only IDs in [menuID, menuID + commandsCount) map to items; e.g. menuID 0x100 with count
        // 5 covers 0x100 to 0x104, and 0x102 reads offset 2.
        if (id < menuID || id >= menuID + commandsCount)
            return null;

        // The list is fetched again only after 250 ms without a lookup; the timestamp resets on
        // every in-range call, so a burst of queries shares one snapshot. The first call always
        // fetches because the timestamp starts at DateTime's minimum.
        if((DateTime.Now - _lastCommandListUpdate).TotalMilliseconds > 250)
            _cachedShortcuts = _owner.Items;

        _lastCommandListUpdate = DateTime.Now;
        return _cachedShortcuts?.TryGet(id - menuID);
    }

    /// <summary>
    /// MatchedCommandId 0 means no dynamic match, so the first slot's ID is used.
    /// </summary>
    private int CurrentID
    {
        get
        {
            if (this.MatchedCommandId == 0)
                return menuID;
            return this.MatchedCommandId;
        }
    }

    public override int OleStatus
    {
        get
        {
            var shortcut = GetCurrentShortcut(CurrentID);

            // Slots with no entry are hidden, which ends the visible run at the current item
            // count.
            this.Enabled = this.Visible = shortcut != null;

            Text = shortcut?.ToString() ?? "(inactive VisualGDB command)";
            // Clearing the match after reporting status keeps a later query that has no match from
            // reusing this item's ID.
            ResetDynamicMatch();
            return base.OleStatus;
        }
    }


    /// <summary>
    /// Recording the matched ID makes the following OleStatus or OnClick act on that item; an
    /// unmatched ID clears it.
    /// </summary>
    public override bool DynamicItemMatch(int cmdId)
    {
        if(GetCurrentShortcut(cmdId) != null)
        {
            this.MatchedCommandId = cmdId;
            return true;
        }

        this.MatchedCommandId = 0;
        return false;
    }
}
