/*
 * Joins ndk-build.cmd or the samples folder onto the NDK root, which is reread from the settings
 * on each property access. A root that makes Path.Combine throw, such as null, yields null.
 */
using System.IO;

public class NdkTools
{
    public static string NdkBuildPath => GetNdkBuildPath(AppHost.ActionRunner.Settings.Android.Tools.NDKPath);

    public static string GetNdkBuildPath(string ndkPath)
    {
        try
        {
            return Path.Combine(ndkPath, "ndk-build.cmd");
        }
        catch
        {
            return null;
        }
    }

    public static string SamplesPath => GetSamplesPath(AppHost.ActionRunner.Settings.Android.Tools.NDKPath);
    public static string GetSamplesPath(string ndkPath)
    {
        try
        {
            return Path.Combine(ndkPath, "samples");
        }
        catch
        {
            return null;
        }
    }
}
