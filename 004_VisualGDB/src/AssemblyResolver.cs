/*
 * Hooks the current AppDomain's AssemblyResolve event while an instance is alive and answers
 * requests for names starting with "VisualGDB". It loads a matching .dll from the directory that
 * Path.GetDirectoryName takes from AppHost.InstallDirectory. Dispose removes the handler, so a
 * using block limits when it applies. Declined, unmatched or failing lookups return null, leaving
 * resolution to other handlers or the default failure.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

/// <summary>
/// Resolves assemblies whose names start with "VisualGDB" from the directory of the host executable
/// </summary>
public class AssemblyResolver : IDisposable
{
    public AssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        if (!args.Name.StartsWith("VisualGDB"))
            return null;

        int comma = args.Name.IndexOf(',');

        if (comma == -1)
            return null;

        string shortName = args.Name.Substring(0, comma);
        string currentDir = Path.GetDirectoryName(AppHost.InstallDirectory);

        // Any exception while building the path or loading the file is swallowed, and the method
        // falls through to return null.
        try
        {
            string assemblyPath = Path.Combine(currentDir, shortName + ".dll");

            if (File.Exists(assemblyPath))
            {
                Assembly toReturn = Assembly.LoadFile(assemblyPath);

                comma = toReturn.FullName.IndexOf(',');

                // The loaded assembly is returned only if its own short name equals the requested
                // one; otherwise null is returned even though the file was loaded.
                if (comma != -1 && toReturn.FullName.Substring(0, comma) == shortName)
                    return toReturn;
            }
        }
        catch { }

        return null;
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }
}
