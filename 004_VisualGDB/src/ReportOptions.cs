using System;

/// <summary>
/// How much of its work the CMake configuration builder does and reports when it assembles the
/// configure-time variables: Summary reports the BSP files it copies into the build tree, Detailed
/// lets it run an SDK's setup scripts when their environment cache is missing, Verbose asks for the
/// full set (the terminal's view of the build environment).
/// </summary>
[Flags]
public enum ReportOptions
{
    None = 0,
    Summary = 1,
    Detailed = 2,
    Verbose = Summary | Detailed,
}
