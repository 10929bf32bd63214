/*
 * Adds ccache environment variables to a caller-supplied list, based on option flags and the
 * global ccache settings, and returns the ccache location from the auxiliary package
 * locate-or-install step. After a build, PrintStatistics reads the ccache debug logs under a
 * directory and reports how many files got each result. It does nothing unless the debug-mode
 * setting is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using ZalmeZa.Building;
using MeldeTia.Tools;

internal class CCacheEnvironment
{
    [Flags]
    public enum CCacheOptions
    {
        None = 0,
        DebugMode = 1,
        SloppyTimeMacros = 2,
        MbedCache = 4,
    }

    public static string CreateEnvironment(List<ModifiedEnvirionment.Record> environment, string toolchainRootDir, 
        CCacheOptions flags = CCacheOptions.None, CcacheOptions.LocateMode locateMode = CcacheOptions.LocateMode.Prompt)
    {
        // Debug output is enabled either by the caller's flag or by the global setting.
        if ((flags & CCacheOptions.DebugMode) != 0 || AppHost.ActionRunner.Settings.CCache.EnableDebugMode)
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_DEBUG", "1"));
        
        if ((flags & CCacheOptions.SloppyTimeMacros) != 0)
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_SLOPPINESS", "time_macros"));

        if (!string.IsNullOrEmpty(toolchainRootDir))
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_BASEDIR", toolchainRootDir));
        
        string cacheDir = AppHost.ActionRunner.Settings.CCache.CacheLocation;

        // The Mbed cache directory replaces the general one only when the flag is set and that
        // location is non-empty.
        if ((flags & CCacheOptions.MbedCache) != 0 && !string.IsNullOrEmpty(AppHost.ActionRunner.Settings.CCache.MbedCacheLocation))
            cacheDir = AppHost.ActionRunner.Settings.CCache.MbedCacheLocation;

        if (!string.IsNullOrEmpty(cacheDir))
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_DIR", cacheDir));

        // Size is in megabytes, and a negative value skips the variable; for example, 500 becomes
        // "500M".
        if (AppHost.ActionRunner.Settings.CCache.CacheSize >= 0)
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_MAXSIZE", AppHost.ActionRunner.Settings.CCache.CacheSize.ToString() + "M"));

        if (AppHost.ActionRunner.Settings.CCache.EnableHardlinking)
            environment.Add(new ModifiedEnvirionment.Record("CCACHE_HARDLINK", "1"));

        // Extra entries are separated by semicolons, and each one is parsed by Record.FromString.
        if (!string.IsNullOrEmpty(AppHost.ActionRunner.Settings.CCache.ExtraCCacheEnvironment))
            foreach(var item in AppHost.ActionRunner.Settings.CCache.ExtraCCacheEnvironment.Split(';'))
                environment.Add(ModifiedEnvirionment.Record.FromString(item));

        return PackageInstaller.AuxiliaryPackages.CCache.LocateOrInstall(locateMode);
    }

    public static void PrintStatistics(PathSegments buildLog, DateTime CCacheStart, string dir)
    {
        if (!AppHost.ActionRunner.Settings.CCache.EnableDebugMode)
            return;

        const string id = "] Result: ";
        Dictionary<string, int> hits = new Dictionary<string, int>();
        foreach (var log in Directory.GetFiles(dir, "*.ccache-log", SearchOption.AllDirectories))            
        {
            // Logs written before this build started are from earlier runs and are skipped.
            if (File.GetLastWriteTime(log) < CCacheStart)
                continue;

            string[] lines = File.ReadAllLines(log);
            // The key is the text after "] Result: " on the first matching line; a log with no
            // such line is counted as "unknown".
            string hit = lines.FirstOrDefault(l => l.Contains(id));
            string key = "unknown";
            if (hit != null)
                key = hit.Substring(hit.IndexOf(id) + id.Length);

            hits[key] = hits.GetOrDefault(key) + 1;
        }

        buildLog.ReportLine("------------------- CCache Statistics -------------------", OutputLineType.Raw);
        
        foreach (var kv in hits)    
            buildLog.ReportLine(string.Format("{0,-10}: {1} file(s)", kv.Key, kv.Value), OutputLineType.Raw);
    }
}
