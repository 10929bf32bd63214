using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.Win32;
using MeldeTia.Tools;

internal class ConditionalMenuCommand : System.ComponentModel.Design.MenuCommand, ICommandItem
{
    private VisualGDB.VSPackage.VisualGDBPackageCommon package;

    public bool IsDefaultVisible;

    public bool useEnabledState;

    public readonly System.Guid commandSetGuid;

    public virtual bool ContextAvailable
    {
        get
        {
            return contextAvailable;
        }
        set
        {
            contextAvailable = value;
            // useEnabledState selects which property the combined flag drives. The other property
            // is left as it was.
            if (useEnabledState)
            {
                Enabled = contextAvailable && commandAvailable;
                return;
            }
            base.Visible = contextAvailable && commandAvailable;
        }
    }

    public virtual bool CommandAvailable
    {
        get
        {
            return commandAvailable;
        }
        set
        {
            commandAvailable = value;
            if (useEnabledState)
            {
                Enabled = contextAvailable && commandAvailable;
                return;
            }
            base.Visible = contextAvailable && commandAvailable;
        }
    }

    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        set
        {
            base.Enabled = value;
        }
    }

    internal event System.EventHandler Executed;

    private bool contextAvailable = true;

    private bool commandAvailable = true;

    /// <summary>
    /// The handler is static because the base constructor runs before this instance exists. It gets
    /// the instance back from sender.
    /// </summary>
    public ConditionalMenuCommand(VisualGDB.VSPackage.VisualGDBPackageCommon package, CommandID commandId, string commandSetGuid) : base(new System.EventHandler(OnInvoked), commandId)
    {
        this.package = package;
        // A null string gives Guid.Empty. A string that is not a valid GUID makes the Guid
        // constructor throw.
        if (commandSetGuid == null)
        {
            this.commandSetGuid = System.Guid.Empty;
            return;
        }
        this.commandSetGuid = new System.Guid(commandSetGuid);
    }

    /// <summary>
    /// Exceptions from Execute are caught here, so they are handed to ErrorReporter instead of
    /// propagating out of the menu invocation.
    /// </summary>
    private static void OnInvoked(object sender, System.EventArgs e)
    {
        try
        {
            ((ConditionalMenuCommand)sender).Execute();
        }
        catch (System.Exception ex)
        {
            ErrorReporter.ReportException(ex);
        }
    }

    public virtual void Execute()
    {
        // Subscribers receive a null sender and null EventArgs.
        Executed?.Invoke(null, null);
    }

    public override string ToString()
    {
        string text = GetType().FullName;
        if (!Enabled)
        {
            text += " [disabled]";
        }
        if (!Visible)
        {
            text += " [hidden]";
        }
        return text;
    }
}
