/*
 * Options pages built on this base read and write the action runner's shared settings object.
 */
using Microsoft.VisualStudio.Shell;
using GardaTec;
using System;
using System.Windows.Interop;

public abstract class SettingsOptionsPageBase : OptionsDialogPage
{
    protected override CppProjectEngine.Interfaces.IReflectableSettings SettingsProvider => AppHost.ActionRunner.Settings;
}
