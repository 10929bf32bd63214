/// <summary>
/// Declares per-preset, per-section override flags with rename notification, the members a
/// project-settings host exposes, and one fixed context-provider name.
/// </summary>
public interface IConfigurationOverrides
{
    bool IsOverridingConfigurationFor(string presetName, ConfigurationSection section);
    void OnPresetRenamed(string oldName, string newName);
    void SetOverrideFlag(string presetName, ConfigurationSection section, bool value);
}

/// <summary>
/// Internal, so only code in this assembly can implement or use this host contract.
/// </summary>
internal interface IProjectSettingsHost
{
    VisualGDB.VisualGDBProjectSettings2 ProjectSettings { get; }
    void Apply();
    VisualGDB.Interfaces.Plugins.IVCConfiguration Configuration { get; }
    bool IsEnabled { get; }
    string ProjectName { get; }
}

public static class ProjectContextConstants
{
    public const string ContextProviderName = "DravidorProjectContextProvider";
}
