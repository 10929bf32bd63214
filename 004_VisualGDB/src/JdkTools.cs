using System.IO;

public class JdkTools
{
    /// <summary>
    /// All JDK paths are built from the configured JDK root on each read without checking the file
    /// exists.
    /// </summary>
    public static string JavaPath => GetJavaPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetJavaPath(string jdkRoot)
    {
        try
        {
            return Path.Combine(jdkRoot, "bin\\java.exe");
        }
        catch
        {
            // Path.Combine throws on null or invalid characters; callers receive null instead.
            return null;
        }
    }

    public static string ToolsJarPath => GetToolsJarPath(AppHost.ActionRunner.Settings.Android.Tools.JDKPath);
    public static string GetToolsJarPath(string jdkRoot)
    {
        try
        {
            // tools.jar sits under lib, not bin, unlike the executables in this class.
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
}
