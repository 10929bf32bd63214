/*
 * Joins bin\ant.bat onto the configured Ant directory, returning null when Path.Combine throws, as
 * it does on null.
 */
using System.IO;

public class AntTools
{
    public static string AntPath => GetAntPath(AppHost.ActionRunner.Settings.Android.Tools.ANTPath);

    public static string GetAntPath(string antPath)
    {
        try
        {
            return Path.Combine(antPath, "bin\\ant.bat");
        }
        catch
        {
            return null;
        }
    }
}
