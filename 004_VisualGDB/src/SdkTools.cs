/*
 * Locates Android SDK tools under the configured SDK root, which each property rereads from the
 * settings on every access. The plain lookups only join a fixed relative path and return null when
 * Path.Combine throws. Zipalign, aapt and the ddmlib jars first try the legacy location. If that
 * file is absent, they search newer layouts: build-tools version folders for the two executables,
 * and ddmlib-*.jar files with a matching common jar. Any exception, such as a missing build-tools
 * or tools\lib folder, becomes null.
 */
using System;
using System.IO;

public class SdkTools
{
    public static string AdbPath => GetAdbPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);

    public static string GetAdbPath(string sdkPath)
    {
        try
        {
            return Path.Combine(sdkPath, "platform-tools\\adb.exe");
        }
        catch
        {
            return null;
        }
    }

    public static string AvdManagerPath => GetAvdManagerPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);

    public static string GetAvdManagerPath(string sdkPath)
    {
        try
        {
            return Path.Combine(sdkPath, "AVD Manager.exe");
        }
        catch
        {
            return null;
        }
    }

    public static string AndroidBatPath => GetAndroidBatPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);
    public static string GetAndroidBatPath(string sdkPath)
    {
        try
        {
            return Path.Combine(sdkPath, "tools\\android.bat");
        }
        catch
        {
            return null;
        }
    }

    public static string SdkManagerPath => GetSdkManagerPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);

    public static string GetSdkManagerPath(string sdkPath)
    {
        try
        {
            return Path.Combine(sdkPath, "SDK Manager.exe");
        }
        catch
        {
            return null;
        }
    }

    public static string ZipalignPath => GetZipalignPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);

    public static string GetZipalignPath(string sdkPath)
    {
        try
        {
            // Newer SDKs don't have tools\zipalign.exe
            string zipAlign = Path.Combine(sdkPath, "tools\\zipalign.exe");

            if (File.Exists(zipAlign))
                return zipAlign;

            // The build-tools subfolders are copied into a list so they can be sorted. If
            // build-tools is missing, GetDirectories throws and the catch returns null.
            var searchPaths = new System.Collections.Generic.List<string>(Directory.GetDirectories(Path.Combine(sdkPath, "build-tools")));

            // Sorts in descending string order so later-named folders are tried first, for example
            // 28.0.3 before 27.0.1. The comparison is textual, not numeric.
            searchPaths.Sort((x, y) => y.CompareTo(x));

            foreach (var path in searchPaths)
            {
                string tryPath = Path.Combine(path, "zipalign.exe");

                if (File.Exists(tryPath))
                    return tryPath;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    public static string AaptPath => GetAaptPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);

    public static string GetAaptPath(string sdkPath)
    {
        try
        {
            // Newer SDKs don't have platform-tools\aapt.exe
            string aapt = Path.Combine(sdkPath, "platform-tools\\aapt.exe");

            if (File.Exists(aapt))
                return aapt;

            string buildToolsPath = Path.Combine(sdkPath, "build-tools");

            string[] patforms = Directory.GetDirectories(buildToolsPath);

            // Walks the array from its end, so the folder GetDirectories listed last is tried
            // first. Unlike the zipalign search, no sort is applied.
            for (int Platform = patforms.Length - 1; Platform >= 0; Platform--)
            {
                string tryPath = Path.Combine(Path.Combine(buildToolsPath, patforms[Platform]), "aapt.exe");

                if (File.Exists(tryPath))
                    return tryPath;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    public static string[] DdmlibJars => GetDdmlibJars(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);
    public static string[] GetDdmlibJars(string sdkPath)
    {
        try
        {
            string oldPath = Path.Combine(sdkPath, "tools\\lib\\ddmlib.jar");

            if (File.Exists(oldPath))
                return new string[] { oldPath };

            foreach (string firstPath in Directory.GetFiles(Path.Combine(sdkPath, "tools\\lib"), "ddmlib-*.jar"))
            {
                // Pairs each match with the common jar of the same suffix, for example
                // ddmlib-26.0.0.jar with common-26.0.0.jar. The first match whose partner exists
                // wins.
                string secondPath = firstPath.Replace("\\ddmlib-", "\\common-");

                if (File.Exists(secondPath))
                 return new string[] {firstPath, secondPath};
            }

            // When no pair is found, the legacy path is returned even though it was shown not to
            // exist, so callers cannot rely on the file being present.
            return new string[] { oldPath };
        }
        catch
        {
            return null;
        }
    }
}
