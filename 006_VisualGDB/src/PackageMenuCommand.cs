using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.Win32;
using MeldeTia.Tools;

internal class PackageMenuCommand : OleMenuCommand, ICommandItem
{
    public readonly System.Guid commandGuid;

    protected VisualGDB.VSPackage.VisualGDBPackageCommon commonPackage;

    protected CommandID commandId;

    /// <summary>
    /// Drives only Enabled or only Visible, depending on useEnabledState. OnBeforeQueryStatus sets
    /// Visible again on every status query, so IsVisible decides the final visibility.
    /// </summary>
    public bool Available
    {
        get
        {
            return available;
        }
        set
        {
            available = value;
            if (useEnabledState)
            {
                Enabled = available;
                return;
            }
            base.Visible = available;
        }
    }

    private bool available = true;

    protected bool useEnabledState = true;

    public PackageMenuCommand(VisualGDB.VSPackage.VisualGDBPackageCommon package, CommandID id) : base(new System.EventHandler(OnInvoked), id)
    {
        commonPackage = package;
        commandId = id;
        base.BeforeQueryStatus += OnBeforeQueryStatus;
    }

    /// <summary>
    /// The command set GUID comes from the GUID attribute of the enum type, and the enum value
    /// becomes the command number.
    /// </summary>
    public PackageMenuCommand(VisualGDB.VSPackage.VisualGDBPackageCommon package, PackageCommandId id) : this(package, new CommandID(typeof(PackageCommandId).GUID, (int)id))
    {
    }

    public PackageMenuCommand(VisualGDB.VSPackage.VisualGDBPackageCommon package, ToolsCommandSet id) : this(package, new CommandID(typeof(ToolsCommandSet).GUID, (int)id))
    {
    }

    /// <summary>
    /// Only this constructor sets commandGuid. The others leave it at Guid.Empty.
    /// </summary>
    public PackageMenuCommand(VisualGDB.VSPackage.VisualGDBPackageCommon package, PackageCommandId id, string guid) : this(package, id)
    {
        if (guid == null)
        {
            commandGuid = System.Guid.Empty;
            return;
        }
        commandGuid = new System.Guid(guid);
    }

    /// <summary>
    /// IsVisible receives the current Enabled value and may change it. Both results are applied on
    /// every status query, using the context from CommandManager.
    /// </summary>
    private void OnBeforeQueryStatus(object sender, System.EventArgs e)
    {
        bool enabled = Enabled;
        object context = commonPackage.CommandManager.GetCurrentSelectionObject();
        Visible = IsVisible(context, ref enabled);
        Enabled = enabled;
    }

    private static void OnInvoked(object sender, System.EventArgs e)
    {
        try
        {
            PackageMenuCommand command = (PackageMenuCommand)sender;
            command.Execute(command.commonPackage.CommandManager.GetCurrentSelectionObject());
        }
        catch (System.Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    public virtual void Execute(object context)
    {
    }

    /// <summary>
    /// The base returns false, so a command that does not override this is hidden.
    /// </summary>
    protected virtual bool IsVisible(object context, ref bool enabled)
    {
        return false;
    }
}
