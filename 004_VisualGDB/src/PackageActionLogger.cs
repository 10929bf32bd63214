/*
 * Keeps a persistent XML record of package installations and removals in the application's install
 * directory. The two public logging methods build a timestamped action and pass it to a private
 * writer. The writer reads the whole log, appends the entry and rewrites the file under an
 * exclusive lock, retrying up to five times with 100 ms pauses. LoadActions reads the same file
 * with the same retry pattern and returns an empty array if every attempt fails.
 */
using System;
using System.IO;
using VisualGDB.Backend.Packages;

public static class PackageActionLogger
{
    public static string LogFilePath
    {
        get { return Path.Combine(AppHost.InstallDirectory, "PackageLog.xml"); }
    }

    static void LogPackageOperation(TrackablePackageAction a)
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                // FileShare.None keeps other writers out during the read-append-rewrite, so a
                // concurrent logger fails here and retries instead of interleaving.
                using (var l = new FileStream(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    PackageActionLog existing;
                    try
                    {
                        existing = BSPEngine.XmlTools.LoadObjectFromStream<PackageActionLog>(l);
                    }
                    catch
                    {
                        // A newly created empty file or unparsable contents start a fresh log, so
                        // the rewrite keeps only this entry.
                        existing = new PackageActionLog();
                    }
                    existing.Actions.Add(a);
                    l.Position = 0;
                    // Rewinding and truncating make the saved XML replace the old contents rather
                    // than follow them.
                    l.SetLength(0);
                    BSPEngine.XmlTools.SaveObjectToStream(existing, l);
                }
            }
            catch
            {
                System.Threading.Thread.Sleep(100);
                continue;
            }
            // Reached only after a successful write; after five failures the entry is dropped
            // without an error.
            break;
        }
    }

    public static TrackablePackageAction[] LoadActions()
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                return BSPEngine.XmlTools.LoadObject<PackageActionLog>(LogFilePath).Actions.ToArray();
            }
            catch
            {
                System.Threading.Thread.Sleep(100);
                continue;
            }
        }
        return new TrackablePackageAction[0];
    }

    public static void LogInstallation(TrackablePackageActionSummary aggregatedPackageSummary,
        string installationDir, PackageInstallationPhase phase)
    {
        LogPackageOperation(new TrackablePackageAction { Summary = aggregatedPackageSummary, Directory = installationDir, ActionType = TrackablePackageActionType.Installation, Phase = phase, Timestamp = DateTime.Now });
    }

    public static void LogRemoval(TrackablePackageActionSummary aggregatedPackageSummary,
        string installationDir, PackageInstallationPhase phase)
    {
        LogPackageOperation(new TrackablePackageAction { Summary = aggregatedPackageSummary, Directory = installationDir, ActionType = TrackablePackageActionType.Removal, Phase = phase, Timestamp = DateTime.Now });
    }
}
