using System;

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
            AppHost.Instance?.EnsureLanguageServiceLoaded();
            if (CppLanguageService.CppLanguageServiceObject.ActiveService == null)
                throw new Exception("CppLanguageService not active");
            return CppLanguageService.CppLanguageServiceObject.ActiveService.Settings;
        }
    }
}
