using System;

/// <summary>
/// What happened to a project whose code-sense configuration is checked again
/// (IDEIntelliSenseConfigurationChangeArgs.Flags).
/// </summary>
[Flags]
public enum ConfigurationChangeFlags
{
    None = 0,
    ProjectWasReloaded = 1,
}
