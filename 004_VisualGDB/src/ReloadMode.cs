using System;

/// <summary>
/// How a CMake project is configured again: Clean deletes the build directory first;
/// ConfigurationChanged lets a valid cached code model of the new configuration stand without
/// running CMake; Server is the retry in CMake server mode after the file API gave no reply.
/// </summary>
[Flags]
public enum ReloadMode
{
    ReloadModeDefault = 0,
    ReloadModeClean = 1,
    ReloadModeConfigurationChanged = 2,
    ReloadModeServer = 4,
}
