using CppProjectEngine.Settings.GUI;
using Microsoft.VisualStudio.Shell;
using GardaTec;
using System;
using System.Windows.Interop;

public abstract class SettingsOptionsPageBase : OptionsDialogPage
{
    protected override CppProjectEngine.Interfaces.IReflectableSettings SettingsProvider => AppHost.ActionRunner.GetSettings();
}

public abstract class CppLanguageServiceOptionsPageBase : OptionsDialogPage
{
    /// <summary>
    /// Reading this property loads the language service first; it throws when no service becomes
    /// active, so the page cannot open without one.
    /// </summary>
    protected override CppProjectEngine.Interfaces.IReflectableSettings SettingsProvider
    {
        get
        {
            AppHost.ActionRunner.GetIde()?.EnsureLanguageServiceLoaded();
            if (CppLanguageService.CppLanguageServiceObject.ActiveService == null)
                throw new Exception("CppLanguageService not active");
            return CppLanguageService.CppLanguageServiceObject.ActiveService.Settings;
        }
    }
}
