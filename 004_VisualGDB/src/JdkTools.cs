/*
 * Maps the configured JDK root to the paths of java.exe, tools.jar, jarsigner.exe and keytool.exe,
 * and finds a JDK home from the Windows registry. Each property rereads JDKPath from the settings
 * on every access and passes it to its Get method. That method joins a fixed relative path and
 * returns null when Path.Combine throws, as it does for a null root. None of these methods checks
 * that the joined file exists.
 */
using System;
using System.IO;
using Microsoft.Win32;

public class JdkTools
{
    public static string JavaPath => GetJavaPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetJavaPath(string jdkRoot)
    {
        try
        {
            return Path.Combine(jdkRoot, "bin\\java.exe");
        }
        catch
        {
            return null;
        }
    }

    public static string ToolsJarPath => GetToolsJarPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetToolsJarPath(string jdkRoot)
    {
        try
        {
            return Path.Combine(jdkRoot, "lib\\tools.jar");
        }
        catch
        {
            return null;
        }
    }

    public static string JarsignerPath => GetJarsignerPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetJarsignerPath(string jdkRoot)
    {
        try
        {
            return Path.Combine(jdkRoot, "bin\\jarsigner.exe");
        }
        catch
        {
            return null;
        }
    }

    public static string KeytoolPath => GetKeytoolPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetKeytoolPath(string jdkRoot)
    {
        try
        {
            return Path.Combine(jdkRoot, "bin\\keytool.exe");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The home directory of the installed JDK, as its installer registers it: the CurrentVersion
    /// under JavaSoft\JDK (JDK 9 and later) or JavaSoft\Java Development Kit, in the 64-bit view
    /// first. Throws when no registered JDK home exists (the add-in then leaves JDKPath empty).
    /// </summary>
    public static string GetJDKPath()
    {
        // A null hive is tolerated by the null-conditional call, and the loop moves on to the next
        // hive.
        foreach (var hive in new[] { AppHost.GetLocalMachine64Key(), Registry.LocalMachine })
        {
            foreach (var keyName in new[] { @"SOFTWARE\JavaSoft\JDK", @"SOFTWARE\JavaSoft\Java Development Kit" })
            {
                using (var key = hive?.OpenSubKey(keyName))
                {
                    // A missing key, or a CurrentVersion that is absent or not a string, skips to
                    // the next key name.
                    if (!(key?.GetValue("CurrentVersion") is string version))
                        continue;
                    using (var versionKey = key.OpenSubKey(version))
                    {
                        // A registered JavaHome that no longer exists on disk is passed over, so a
                        // stale entry lets the search continue.
                        if (versionKey?.GetValue("JavaHome") is string home && Directory.Exists(home))
                            return home;
                    }
                }
            }
        }
        throw new Exception("No Java JDK is registered on this machine");
    }
}
