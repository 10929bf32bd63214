/*
 * Routes Visual Studio menu commands to the extension's handlers and tracks IDE selection state
 * for it. At construction MenuCommandManager adds a placeholder MenuCommand for each
 * CommandDescriptor that passes the visibility gates. Later calls to RegisterItem,
 * RegisterProjectCommand and the Unregister methods go through ReplaceCommand, which swaps a
 * placeholder for the real command. As an IVsSelectionEvents sink it records the selected
 * hierarchy, the startup project and one UI context's state, and it enables bound commands as
 * their UI contexts change. Dispose unadvises the sink.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Pipes;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Dravidor;
using VisualGDBExtensibility;

internal class MenuCommandManager : IVsSelectionEvents, IDisposable
{
    /// <summary>
    /// Pairs the startup project's hierarchy with its automation Project; either may be null when
    /// Visual Studio reports no startup project or the hierarchy gives no Project extension object.
    /// </summary>
    public struct StartupProjectInfo
    {
        public IVsHierarchy Hierarchy;

        public Project Project;

        public StartupProjectInfo(IVsHierarchy hierarchy, Project project)
        {
            this.Hierarchy = hierarchy;
            this.Project = project;
        }
    }

    /// <summary>
    /// Wraps a plain delegate as a Tools-placed command so RegisterAction can use the same
    /// RegisterItem path; Execute hands the inherited Instance to the delegate.
    /// </summary>
    private class ActionCommandItem : CommandBase3
    {
        private readonly Action<AddIn> action;

        public ActionCommandItem(AddIn addIn, CommandGroup command, Action<AddIn> action)
            : base(addIn, CommandBase3.CommandPlacement.Tools, false, command, null)
        {
            this.action = action;
        }

        public override void Execute()
        {
            action(Instance);
        }
    }

    private readonly OleMenuCommandService commandService;

    private readonly IVsMonitorSelection monitorSelection;

    /// <summary>
    /// Cookie from AdviseSelectionEvents; Dispose resets it to zero, so a second Dispose does not
    /// unadvise again.
    /// </summary>
    private uint selectionEventsCookie;

    /// <summary>
    /// These three switches are fixed at construction and gate both which placeholders are created
    /// and which CommandBase3 items RegisterItem keeps.
    /// </summary>
    private readonly bool lowerTierEnabled;

    private readonly bool higherTierEnabled;

    private readonly bool previewCommandsEnabled;

    /// <summary>
    /// Holds only the CommandBase3 items that passed the gates in RegisterItem;
    /// ApplyProjectSettings walks this list.
    /// </summary>
    protected List<CommandBase3> items = new List<CommandBase3>();

    protected List<ProjectSettingsListener> projectSettingsListeners = new List<ProjectSettingsListener>();

    private Action commandsChanged;

    /// <summary>
    /// Cookie for the UI context GUID looked up in the constructor; OnCmdUIContextChanged compares
    /// incoming cookies with it to update IsSolutionOpen.
    /// </summary>
    private uint contextCookie;

    /// <summary>
    /// Maps a UI context cookie to every binding whose IsEnabled follows that context; several
    /// bindings may share one cookie.
    /// </summary>
    private Dictionary<uint, List<ContextBinding>> contextBindings = new Dictionary<uint, List<ContextBinding>>();

    /// <summary>
    /// Placeholders not yet replaced by a real command; ReplaceCommand removes entries, so an ID
    /// still present here has no real handler.
    /// </summary>
    private Dictionary<CommandID, MenuCommand> placeholderCommands = new Dictionary<CommandID, MenuCommand>();

    private Action<StartupProjectInfo> startupProjectChanged;

    private StartupProjectInfo currentStartupProject;

    private IVsHierarchy selectedHierarchy;

    private bool isSolutionOpen;

    public event Action CommandsChanged
    {
        // Synchronized accessors lock the instance while combining delegates, so concurrent
        // subscriptions do not overwrite each other.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            commandsChanged = (Action)System.Delegate.Combine(commandsChanged, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            commandsChanged = (Action)System.Delegate.Remove(commandsChanged, value);
        }
    }

    public event Action<StartupProjectInfo> StartupProjectChanged
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            startupProjectChanged = (Action<StartupProjectInfo>)System.Delegate.Combine(startupProjectChanged, value);
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            startupProjectChanged = (Action<StartupProjectInfo>)System.Delegate.Remove(startupProjectChanged, value);
        }
    }

    public StartupProjectInfo CurrentStartupProject
    {
        get
        {
            return currentStartupProject;
        }
        private set
        {
            currentStartupProject = value;
        }
    }

    public IVsHierarchy SelectedHierarchy
    {
        get
        {
            return selectedHierarchy;
        }
        private set
        {
            selectedHierarchy = value;
        }
    }

    public bool IsSolutionOpen
    {
        get
        {
            return isSolutionOpen;
        }
        private set
        {
            isSolutionOpen = value;
        }
    }

    public MenuCommandManager(OleMenuCommandService commandService, IVsMonitorSelection monitorSelection, CommandDescriptor[] descriptors)
    {
        this.commandService = commandService;
        this.monitorSelection = monitorSelection;
        this.monitorSelection.AdviseSelectionEvents(this, out selectionEventsCookie);
        Guid contextGuid = new Guid("{ADFC4E60-0397-11D1-9F4E-00A0C911004F}");
        this.monitorSelection.GetCmdUIContextCookie(ref contextGuid, out contextCookie);
        // This default is kept when the registry value is missing, is not an int, or reading it
        // throws; the empty catch swallows any registry error.
        EditionGate.Feature r = EditionGate.Feature.ab;
        try
        {
            object value = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings").GetValue("FlagsV4");
            if (value is int)
            {
                // The stored integer is XORed with a fixed constant before it is treated as
                // feature flags.
                r = (EditionGate.Feature)((int)value ^ unchecked((int)0xEC951928));
            }
        }
        catch
        {
        }
        // Any bit that sets higherTier also lies inside the lowerTier mask, so an enabled higher
        // tier always implies an enabled lower tier.
        bool lowerTier = ((int)r & 7) != 0;
        bool higherTier = ((int)r & 4) != 0;
        bool preview = AddIn.AssumeAndroidIsEnabled;
        lowerTierEnabled = lowerTier;
        higherTierEnabled = higherTier;
        previewCommandsEnabled = preview;
        CommandDescriptor[] array = descriptors;
        for (int i = 0; i < array.Length; i++)
        {
            CommandDescriptor descriptor = array[i];
            if (descriptor.IsVisible(lowerTier, higherTier, preview))
            {
                // The ID combines the GUID of the command value's type with its integer value, so
                // descriptors are expected to hold values that Convert.ToInt32 accepts, such as
                // enum members.
                CommandID commandID = new CommandID(descriptor.Command.GetType().GUID, Convert.ToInt32(descriptor.Command));
                MenuCommand menuCommand = new MenuCommand(OnPlaceholderCommand, commandID);
                placeholderCommands[commandID] = menuCommand;
                this.commandService.AddCommand(menuCommand);
            }
        }
    }

    /// <summary>
    /// Runs when a command is invoked before its real handler exists. It first raises
    /// CommandsChanged so subscribers can register the real command, then checks that the
    /// placeholder is gone from both the dictionary and the service. If it is gone, GlobalInvoke
    /// re-dispatches the same ID so the replacement handles this click; otherwise an exception is
    /// raised. Any error is passed to ErrorReporter instead of propagating to Visual Studio.
    /// </summary>
    private void OnPlaceholderCommand(object sender, EventArgs e)
    {
        try
        {
            commandsChanged?.Invoke();
            MenuCommand command = sender as MenuCommand;
            if (placeholderCommands.ContainsKey(command.CommandID) || commandService.FindCommand(command.CommandID) == command)
            {
                throw new Exception($"Command for {command.CommandID} was not replaced!");
            }
            commandService.GlobalInvoke(command.CommandID);
        }
        catch (Exception t)
        {
            ErrorReporter.ReportException(t);
        }
    }

    /// <summary>
    /// Exceptions from the bindings are swallowed, so IsSolutionOpen is still updated afterwards;
    /// the method always returns 0 (S_OK).
    /// </summary>
    public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
    {
        try
        {
            if (this.contextBindings.TryGetValue(dwCmdUICookie, out List<ContextBinding> value) && value != null)
            {
                foreach (ContextBinding item in value)
                {
                    item.IsEnabled = fActive != 0;
                }
            }
        }
        catch
        {
        }
        if (dwCmdUICookie == contextCookie)
        {
            IsSolutionOpen = fActive != 0;
        }
        return 0;
    }

    public int OnElementValueChanged(uint elementId, object oldValue, object newValue)
    {
        // Only startup-project changes are handled; a newValue that is null or not a hierarchy
        // still reaches SetStartupProject with nulls, which clears the current project.
        if (elementId == (uint)VSConstants.VSSELELEMID.SEID_StartupProject)
        {
            object obj = null;
            IVsHierarchy vsHierarchy = newValue as IVsHierarchy;
            if (vsHierarchy != null)
            {
                vsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out obj);
            }
            SetStartupProject(vsHierarchy, obj as Project);
        }
        return 0;
    }

    private void SetStartupProject(IVsHierarchy hierarchy, Project project)
    {
        // The new value is stored before handlers are raised, so a handler reading
        // CurrentStartupProject sees it.
        StartupProjectInfo info = (CurrentStartupProject = new StartupProjectInfo(hierarchy, project));
        startupProjectChanged?.Invoke(info);
    }

    public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
    {
        this.SelectedHierarchy = pHierNew;
        return 0;
    }

    /// <summary>
    /// Asks Visual Studio for the current selection and returns the selected item's automation
    /// object. GetCurrentSelection hands back referenced COM pointers, so each non-zero container
    /// and hierarchy pointer is released, the hierarchy one in finally even if wrapping it throws.
    /// Any exception gives null.
    /// </summary>
    public object GetCurrentSelectionObject()
    {
        try
        {
            monitorSelection.GetCurrentSelection(out var hierarchyPointer, out var itemId, out var multiSelect, out var containerPointer);
            if (containerPointer != IntPtr.Zero)
            {
                Marshal.Release(containerPointer);
            }
            if (hierarchyPointer != IntPtr.Zero)
            {
                IVsHierarchy hierarchy;
                try
                {
                    hierarchy = Marshal.GetTypedObjectForIUnknown(hierarchyPointer, typeof(IVsHierarchy)) as IVsHierarchy;
                }
                finally
                {
                    Marshal.Release(hierarchyPointer);
                }
                object ppvar = null;
                if (hierarchy != null)
                {
                    hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_ExtObject, out ppvar);
                }
                // When the hierarchy gives no object for the item, a ProjectHierarchy selection is
                // wrapped with its item ID. Otherwise the result may be null.
                if (ppvar == null)
                {
                    ProjectHierarchy node = hierarchy as ProjectHierarchy;
                    if (node != null)
                    {
                        return new HierarchyNode2(node, itemId);
                    }
                }
                return ppvar;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Drops a placeholder with the same ID before adding the command, so the service keeps one
    /// command per ID; with no placeholder the command is simply added.
    /// </summary>
    private void ReplaceCommand(MenuCommand command)
    {
        if (placeholderCommands.TryGetValue(command.CommandID, out var value))
        {
            placeholderCommands.Remove(command.CommandID);
            commandService.RemoveCommand(value);
        }
        commandService.AddCommand(command);
    }

    /// <summary>
    /// A CommandBase3 blocked by the Android/preview or tier gates is marked unsupported and left
    /// out of items. It is still added to the service and bound to its context, so its ID remains
    /// handled. Items that are not CommandBase3 skip the gates.
    /// </summary>
    public void RegisterItem(CommandBase2 item)
    {
        if (item is CommandBase3 command)
        {
            if (command.RequiresAndroid && !previewCommandsEnabled)
            {
                command.IsSupported = false;
            }
            else if (command.Category == CommandBase3.CommandPlacement.Team && !lowerTierEnabled)
            {
                command.IsSupported = false;
            }
            else if (command.Category == CommandBase3.CommandPlacement.IntegrationTest && !higherTierEnabled)
            {
                command.IsSupported = false;
            }
            else
            {
                items.Add(command);
            }
        }
        ReplaceCommand(item);
        BindToContext(item.ContextGuid, item);
    }

    /// <summary>
    /// An empty GUID means no context, so the binding is neither tracked nor changed. Otherwise it
    /// is appended under the context's cookie, and its IsEnabled is set from the context's current
    /// state when that query succeeds, so it is right before the next change event arrives.
    /// </summary>
    private void BindToContext(Guid contextGuid, ContextBinding binding)
    {
        if (!(contextGuid == Guid.Empty))
        {
            // A failed cookie lookup leaves the binding untracked and its IsEnabled unchanged.
            if (monitorSelection.GetCmdUIContextCookie(ref contextGuid, out var pdwCmdUICookie) < 0)
            {
                return;
            }
            if (contextBindings.ContainsKey(pdwCmdUICookie))
            {
                contextBindings[pdwCmdUICookie].Add(binding);
            }
            else
            {
                contextBindings[pdwCmdUICookie] = new List<ContextBinding> { binding };
            }
            if (monitorSelection.IsCmdUIContextActive(pdwCmdUICookie, out var pfActive) >= 0)
            {
                binding.IsEnabled = pfActive != 0;
            }
        }
    }

    public void RegisterAction(AddIn addIn, CommandGroup command, Action<AddIn> action)
    {
        RegisterItem(new ActionCommandItem(addIn, command, action));
    }

    /// <summary>
    /// Project commands bypass the gates and the items list; they are only swapped in for any
    /// placeholder and bound to ContextId.
    /// </summary>
    public void RegisterProjectCommand(ContextCommandBase command)
    {
        ReplaceCommand(command);
        BindToContext(command.ContextId, command);
    }

    /// <summary>
    /// Like the register methods, this goes through ReplaceCommand, which adds the given command
    /// after removing any placeholder with its ID.
    /// </summary>
    public void UnregisterItem(DynamicVisualGdbCommand command)
    {
        ReplaceCommand(command);
    }

    public void UnregisterItems(BaseMenuCommandSet commandSet)
    {
        MenuCommand[] commands = commandSet.MenuCommands;
        for (int j = 0; j < commands.Length; j++)
        {
            ReplaceCommand(commands[j]);
        }
    }

    public void Dispose()
    {
        if (monitorSelection != null && selectionEventsCookie != 0)
        {
            monitorSelection.UnadviseSelectionEvents(selectionEventsCookie);
            selectionEventsCookie = 0u;
        }
    }

    /// <summary>
    /// Pushes per-project visibility into each kept CommandBase3 and passes along the preview flag,
    /// then hands the settings to the listeners. The first exception stops both loops and is only
    /// logged.
    /// </summary>
    public void ApplyProjectSettings(ProjectStatus status, VisualGDB.VisualGDBProjectSettings2 settings)
    {
        try
        {
            foreach (CommandBase3 item in items)
            {
                item.ApplyProjectSpecificVisibility(status, settings, previewCommandsEnabled);
            }
            foreach (ProjectSettingsListener item2 in projectSettingsListeners)
            {
                item2.ApplySettings(settings);
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to handle startup project change");
        }
    }

    public void DoNothing()
    {
    }

    /// <summary>
    /// Adds this command directly, without a placeholder; invoking it schedules CommandsChanged.
    /// </summary>
    public void RegisterStartupCommand()
    {
        CommandID commandID = new CommandID(typeof(CommandGroup).GUID, 4168);
        commandService.AddCommand(new MenuCommand(OnStartupCommand, commandID));
    }

    /// <summary>
    /// Reads the startup project from Visual Studio instead of waiting for OnElementValueChanged.
    /// StartupProjectChanged is raised only when the Project differs by reference from the stored
    /// one, and nothing happens if any query fails.
    /// </summary>
    public void RefreshStartupProject()
    {
        try
        {
            if (ErrorHandler.Succeeded(monitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_StartupProject, out var pvar)) && pvar is IVsHierarchy vsHierarchy && ErrorHandler.Succeeded(vsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var pvar2)))
            {
                Project project = pvar2 as Project;
                if (project != CurrentStartupProject.Project)
                {
                    SetStartupProject(vsHierarchy, project);
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to handle startup project change");
        }
    }

    private void OnStartupCommand(object sender, EventArgs e)
    {
        // Raising CommandsChanged is deferred through AppHost.BeginInvoke rather than run inline in
        // the command handler.
        AppHost.BeginInvoke(RaiseCommandsChanged);
    }

    private void RaiseCommandsChanged()
    {
        commandsChanged?.Invoke();
    }
}

/// <summary>
/// Pairs a command value with the scope that decides whether the MenuCommandManager constructor
/// creates a placeholder for it.
/// </summary>
public struct CommandDescriptor
{
    public object Command;

    public VisibilityScope Scope;

    public CommandDescriptor(object command, VisibilityScope scope = VisibilityScope.a)
    {
        this.Command = command;
        Scope = scope;
    }

    /// <summary>
    /// Scopes f and g are never visible, b follows lowerTier, e follows higherTier, d follows
    /// preview, and any other scope, including the default a, is always visible. Example: scope b
    /// with lowerTier false returns false, so no placeholder is created for that command.
    /// </summary>
    public bool IsVisible(bool lowerTier, bool higherTier, bool preview)
    {
        return this.Scope switch
        {
            VisibilityScope.f => false, 
            VisibilityScope.b => lowerTier, 
            VisibilityScope.e => higherTier, 
            VisibilityScope.d => preview, 
            VisibilityScope.g => false, 
            _ => true, 
        };
    }
}
