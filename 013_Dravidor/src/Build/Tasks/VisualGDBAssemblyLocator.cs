/*
 * Makes any assembly named VisualGDBCore resolve from the folder in the VISUALGDB_DIR environment
 * variable, then forces the build helper's assemblies to load and records when and from which
 * file. Initialize may run repeatedly: the handler is added once, while the load test reruns each
 * time.
 */
using System;
using System.IO;
using System.Reflection;

namespace Dravidor.Build.Tasks
{
    class VisualGDBAssemblyLocator
    {
        static int _Initialized;
        public static DateTime AssemblyInitializationTime;
        /// <summary>
        /// The file of the core assembly, once Initialize has loaded what it refers to; null
        /// before.
        /// </summary>
        public static string Location;

        public static void Initialize()
        {
            // Exchange returns the old value, so only the first caller, even across threads, sees
            // 0 and subscribes.
            if (System.Threading.Interlocked.Exchange(ref _Initialized, 1) == 0)
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            TestAssemblyLoad();
        }

        static void TestAssemblyLoad()
        {
            VisualGDB.MSBuild.BuildHelper.EnsureRelevantAssembliesAreLoaded(true);
            AssemblyInitializationTime = DateTime.Now;
            Location = typeof(VisualGDB.MSBuild.BuildHelper).Assembly.Location;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The requested display name, such as "VisualGDBCore, Version=...", is matched by
            // prefix.
            if (args.Name.StartsWith("VisualGDBCore"))
            {
                string path = Environment.GetEnvironmentVariable("VISUALGDB_DIR") + "\\VisualGDBCore.dll";
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            // Returning null lets resolution fall through to other handlers or fail normally.
            return null;
        }
    }
}
