using System;

/// <summary>
/// The IDE's request to check a project's code-sense configuration again before a search
/// (ClangProjectManager.HandleSettingsRequest): the project's full path and what happened to it.
/// </summary>
public class IDEIntelliSenseConfigurationChangeArgs : EventArgs
{
    readonly string _ProjectPath;
    public readonly ConfigurationChangeFlags Flags;

    public IDEIntelliSenseConfigurationChangeArgs(string projectPath, ConfigurationChangeFlags flags)
    {
        _ProjectPath = projectPath;
        Flags = flags;
    }

    public string GetProjectPath() => _ProjectPath;
}
