using System;

public static class Platform2
{
    /// <summary>
    /// Unknown on Windows (the primary platform: .exe tools, cmd, paths compared without case);
    /// Started on a Unix system, where tools have no extension and paths compare with case.
    /// </summary>
    private static SessionState DetectPlatform() => Environment.OSVersion.Platform == PlatformID.Unix ? SessionState.Started : SessionState.Unknown;

    public static bool IsPortable => false;

    public static bool IsPrimaryPlatform => DetectPlatform() == SessionState.Unknown;

    public static string ExecutableExtension
    {
        get
        {
            if (!IsPrimaryPlatform)
                return "";
            return ".exe";
        }
    }

    public static SessionState CurrentPlatform = DetectPlatform();
    /// <summary>
    /// Evaluated once at type initialisation. Only Started selects case-sensitive comparison.
    /// </summary>
    public static StringComparer PathComparer = DetectPlatform() == SessionState.Started ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
}
