using System;

public static class Platform2
{
    /// <summary>
    /// Always Unknown, so IsPrimaryPlatform is true and paths compare case-insensitively.
    /// </summary>
    private static SessionState DetectPlatform() => SessionState.Unknown;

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
