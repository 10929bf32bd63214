/*
 * Downloads, verifies and installs packages (boards, debug and framework packages, test
 * frameworks, toolchains and auxiliary tools), and locates, installs or lets the user point to
 * auxiliary tools. Each download tries the mirrors in order, using a multi-threaded downloader
 * where possible and falling back to a single-threaded WebClient, then checks the file's size and
 * MD5 hash. InstallPackage and InstallToolchain take a downloaded file and either run it as an
 * executable or pass it to InstallPackageFile, which picks an extractor from the file's leading
 * bytes and then moves the result into place through an IPackageLocator. InstallPackages and
 * UpdateInstalledTools batch these calls under an itemized progress runner whose step list must
 * match the order in which each call reports progress and completion. AuxiliaryPackage ties each
 * tool to a path stored in the shared settings, which it saves after every change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BSPEngine;
using BSPEngine.AdvancedPackages;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.Text;
using Dravidor.GUI.WPF.Dialogs;
using VisualGDB.Backend.Packages;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using VisualGDB.Backend.TeamSettings;
using VisualGDB.TestEngine;

internal class PackageInstaller
{
    /// <summary>
    /// Package IDs are matched against these names: InstallAuxiliaryPackage compares ToString()
    /// with catalog IDs, and the lookups below parse IDs case-insensitively.
    /// </summary>
    public enum AuxiliaryPackageType { XMing, qt4tools, qt5tools, cmake, qt5cmake, qt6cmake, python, ArduinoTools, gperf, ccache, PicoTools, qemu, IntelHAXM, KGDBoE }

    /// <summary>
    /// Tells KindPackageLocator which descriptor file to read when choosing the final folder for a
    /// package installed from a local file.
    /// </summary>
    public enum PackageKind
    {
        Bsp = 0,
        EmbeddedDebug = 1,
        EmbeddedFramework = 2,
        TestFramework = 3,
        AuxiliaryTool = 4,
    }

    /// <summary>
    /// The integer value of each member is sent in ReportFileError's request.
    /// </summary>
    private enum FileErrorKind
    {
        Download = 1,
        HashMismatch = 2,
    }

    /// <summary>
    /// Plain always extracts as an archive; any other value lets InstallPackage run the download as
    /// a program when it starts with an executable header.
    /// </summary>
    public enum ExtractionMode
    {
        Plain = 0,
        SelfExtracting = 1,
    }

    /// <summary>
    /// Which path of an auxiliary tool a setting holds or a caller wants: the tool's executable
    /// or the folder it is installed in.
    /// </summary>
    public enum PathMode
    {
        Executable,
        Directory,
    }

    /// <summary>
    /// Receives the path of a finished multi-threaded download; DownloadFile calls it instead of
    /// checking size and hash.
    /// </summary>
    public delegate void FileReadyCallback(string path);

    /// <summary>
    /// A tool that can be installed under the tools folder; PackagesByType maps each type to one of
    /// these so install folders can be found from a catalog ID.
    /// </summary>
    public interface IAuxiliaryPackage
    {
        AuxiliaryPackageType PackageType { get; }

        /// <summary>
        /// Gives the folder for the given version; callers treat null as "unknown" and throw.
        /// </summary>
        string GetInstallDirectory(string version);
        IEnumerable<KeyValuePair<string, InstalledAuxiliaryPackageSummary>> GetInstalledPackages();
        bool IsSideBySide { get; }
    }

    /// <summary>
    /// Chooses final folders: GetInstallPath is used after a plain archive is extracted into a
    /// staging folder, GetAdvancedInstallPath while PackageExtractor resolves its own target.
    /// </summary>
    public interface IPackageLocator
    {
        string GetInstallPath(string extractedDirectory);
        string GetAdvancedInstallPath(AdvancedPackageSummary summary);
    }

    /// <summary>
    /// Depth 0 gives a null filter, so archive paths are kept unchanged; any other depth drops that
    /// many leading folders from each entry.
    /// </summary>
    public static ArchiveTools.ExtractionFilter CreatePathStripper(int depth)
    {
        if (depth == 0)
            return null;
        return new ArchiveTools.ExtractionFilter(new PathTrimmer(depth).SkipSegments);
    }

    /// <summary>
    /// Creates targetDirectory, extracts the package into it, post-processes any descriptor files,
    /// and, for plain archives with a locator, moves the folder to its final place. On any failure
    /// the folder is deleted if deleteOnFailure is set, and the exception is rethrown.
    /// </summary>
    public static void InstallPackageFile(string packagePath, string targetDirectory, bool deleteOnFailure, ArchiveTools.ExtractionFilter filter = null, IItemizedProgressReporter reporter = null, IPackageLocator locator = null, EventHandler<FileExtractEventArgs> pathTooLongHandler = null)
    {
        if (!File.Exists(packagePath))
            throw new Exception(packagePath + " does not exist!");

        // Made on the first warning only: its lines hold WPF colours, which a console run without
        // WPF cannot load.
        FastColorizedLog log = null;
        try
        {
            reporter?.AppendLogLine("Creating " + targetDirectory + "...");
            Directory.CreateDirectory(targetDirectory);
            bool isAdvancedPackage = false;
            // Reads four bytes of signature, then rewinds so that whichever extractor is chosen
            // reads the file from its start.
            using (FileStream stream = File.OpenRead(packagePath))
            {
                byte[] signature = new byte[4];
                if (stream.Read(signature, 0, 4) != 4)
                    throw new Exception("Cannot read package signature");
                stream.Seek(0L, SeekOrigin.Begin);

                // A fresh LongPathWarning is made for each call, so choosing Ignore skips long
                // paths only for the rest of this extraction.
                if (pathTooLongHandler == null)
                    pathTooLongHandler = new LongPathWarning().HandlePathTooLong;

                var context = new ExtractionContext(targetDirectory, filter, pathTooLongHandler, ReporterExtensions.ToSimpleReporter(reporter));
                if (reporter != null)
                    context.LogLine += reporter.AppendLogLine;

                // The leading bytes select the format: two bytes select tar.gz or zip, four bytes
                // select bzip2 (decompressed by an external tool), and the last branch takes two
                // four-byte forms that both go through PackageExtractor.
                if (signature[0] == 31 && signature[1] == 139)
                    StreamWrappers.ExtractTarGz(stream, context);
                else if (signature[0] == 80 && signature[1] == 75)
                    StreamWrappers.ExtractZip(stream, context);
                else if (signature[0] == 66 && signature[1] == 90 && signature[2] == 104 && signature[3] == 57)
                    StreamWrappers.ExtractWithTool(stream, context, ReporterExtensions.ToSimpleReporter(reporter), AppHost.LocateBSPFolder("bzip2.exe"), "-c -d", true);
                else if (signature[0] == 88 && signature[1] == 88 && signature[2] == 65 && signature[3] == 68 || signature[0] == 253 && signature[1] == 55 && signature[2] == 122 && signature[3] == 88)
                {
                    // The advanced formats are read again from the start; for the xz-style form
                    // the file stream is closed and replaced by a decompressor process whose
                    // standard output becomes the input.
                    stream.Seek(0L, SeekOrigin.Begin);
                    Process process = null;
                    try
                    {
                        Stream source = stream;
                        if (signature[0] == 253)
                        {
                            stream.Close();
                            process = new Process();
                            // On the primary platform a bundled decompressor is used; elsewhere
                            // the system's xz is found on the shell path and told to write to
                            // standard output.
                            if (Platform2.IsPrimaryPlatform)
                            {
                                process.StartInfo.FileName = AppHost.LocateBSPFolder("xzdec.exe");
                                process.StartInfo.Arguments = "\"" + packagePath + "\"";
                            }
                            else
                            {
                                process.StartInfo.FileName = AppHost.ShellEnvironment.FindExecutable("xz", false);
                                process.StartInfo.Arguments = "-d -c \"" + packagePath + "\" - ";
                            }
                            process.StartInfo.RedirectStandardError = true;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            process.Start();
                            // Standard error is redirected and read asynchronously, which keeps
                            // the child from stalling on a full error pipe while only stdout is
                            // consumed.
                            process.BeginErrorReadLine();
                            source = process.StandardOutput.BaseStream;
                        }

                        // Marks the package as advanced so the locator move below is skipped:
                        // PackageExtractor already chose the final folder via CheckInstallPath.
                        isAdvancedPackage = true;
                        var extractor = new PackageExtractor(source, targetDirectory, reporter);
                        extractor.WarningReported += warning => (log ?? (log = new FastColorizedLog())).AppendLine(warning.Message, default(System.Windows.Media.Color));
                        extractor.ResolvingInstallPath += (AdvancedPackageSummary summary, ref string path) => CheckInstallPath(locator, reporter, summary, ref path);
                        AdvancedPackageSummary extractedSummary = extractor.Extract();
                        // Auxiliary tools get a summary file in the extractor's own install
                        // folder, which GetInstalledPackages later reads as package.xml.
                        if (extractedSummary.Type == AdvancedPackageType.Auxiliary)
                            new DownloadablePackageCatalog.AuxiliaryToolPackageSummary(extractedSummary).CreateSummaryFile(extractor.InstallDirectory);
                    }
                    finally
                    {
                        try
                        {
                            // Kill throws if the process has already exited; that is ignored so
                            // Dispose still runs.
                            process?.Kill();
                        }
                        catch
                        {
                        }
                        process?.Dispose();
                    }
                }
                else
                    throw new Exception("Unknown package file signature");
            }

            // Descriptor files are moved to the top of the folder first so the existence checks
            // below can find them there.
            FixupExtractedFiles(targetDirectory, "BSP.xml", "EFP.xml", "TestFramework.xml");
            if (File.Exists(Path.Combine(targetDirectory, "BSP.xml")))
                BspFileProcessor.UpdateBspFiles(null, targetDirectory, false);
            if (File.Exists(Path.Combine(targetDirectory, "EFP.xml")))
                FrameworkFileChecks.WriteRules(null, targetDirectory, false);
            if (File.Exists(Path.Combine(targetDirectory, "TestFramework.xml")))
                FrameworkFileChecks.a(null, targetDirectory, false);

            // Plain archives are extracted into a staging folder and only here moved to where the
            // locator says; a null result or the same path leaves them in place.
            if (locator != null && !isAdvancedPackage)
            {
                reporter?.AppendLogLine("Determining the final installation directory...");
                string finalDirectory = locator.GetInstallPath(targetDirectory);
                reporter?.AppendLogLine("Final installation directory: " + finalDirectory);
                if (finalDirectory != null && finalDirectory != targetDirectory)
                {
                    // A null progress message clears the progress text before what may be a long
                    // move.
                    if (reporter != null)
                        reporter.ReportTaskProgress(null);
                    Cleaner.MoveDirectory(targetDirectory, finalDirectory);
                }
            }

            // The warnings window is shown only in interactive runs and only if warnings were
            // logged; it is queued on the UI thread without waiting.
            if (log != null && log.LineCount > 0 && AppHost.ActionRunner.IsInteractive)
                AppHost.BeginInvoke(() => LogViewWindow.Run(log, "Found the following warnings while installing the package:"));
        }
        catch
        {
            if (deleteOnFailure)
            {
                try
                {
                    Directory.Delete(targetDirectory, true);
                }
                catch
                {
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Called by PackageExtractor to adjust the folder an advanced package will go to. The
    /// locator's path wins unless it returns null. For boards on the primary platform it warns when
    /// the path length plus the package's longest inner path passes 256 (for example 60 + 210 =
    /// 270), or else when the path holds a space.
    /// </summary>
    private static void CheckInstallPath(IPackageLocator locator, IItemizedProgressReporter reporter, AdvancedPackageSummary summary, ref string path)
    {
        if (locator != null)
            path = locator.GetAdvancedInstallPath(summary) ?? path;

        int totalPathLength = path.Length + summary.MaximumPathLength;
        string warning = null;
        if (summary.Type == AdvancedPackageType.BSP && Platform2.IsPrimaryPlatform)
        {
            if (totalPathLength > 256)
                warning = summary.Name + " contains long paths that will exceed the Windows path length limit when installed to the default location.";
            else if (path.Contains(" "))
                warning = "The default installation path for " + summary.Name + " contains spaces, that may trigger problems with Make-based projects.";
        }

        if (warning != null)
        {
            // Without a user to ask, the warning becomes an error that tells how to move the base
            // folder.
            if (!AppHost.ActionRunner.IsInteractive)
                throw new Exception(warning + ". Please try relocating it by setting HKEY_CURRENT_USER\\SOFTWARE\\Dravidor\\VisualGDB\\BSPEngine\\BaseDirectory to a different path.");

            // The prompt runs on the UI thread; a null result (No, or no folder picked) keeps the
            // default path.
            string newPath = AppHost.Invoke(() => PromptForFolder(warning));
            if (newPath != null)
            {
                // Any old copy at the default path is removed, and a .bsplink file next to it
                // records the new folder before the package is redirected there.
                if (Directory.Exists(path))
                {
                    reporter?.ReportTaskProgress("Deleting " + path + "...");
                    CleanupPackageFolder(path);
                }
                File.WriteAllText(path + ".bsplink", newPath);
                path = newPath;
            }
        }
    }

    /// <summary>
    /// Returns null if the user declines; otherwise the chosen folder, which may itself be null if
    /// the folder dialog is cancelled.
    /// </summary>
    private static string PromptForFolder(string warning)
    {
        if (!Dialogs2.AskYesNo(warning + ".\nWould you like to specify a different installation folder instead?"))
            return null;
        return AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Select Installation Folder", null);
    }

    /// <summary>
    /// Does nothing for the Unknown state. For Started it searches the tree for each named file and
    /// moves the first match to the top level. It then rewrites BSP.xml only when example paths had
    /// to change; failures here are logged, not thrown.
    /// </summary>
    private static void FixupExtractedFiles(string directory, params string[] fileNames)
    {
        if (Platform2.CurrentPlatform == SessionState.Unknown)
            return;

        if (Platform2.CurrentPlatform == SessionState.Started)
        {
            var finder = new Cleaner.FileIndex(directory);
            foreach (string fileName in fileNames)
            {
                string actualPath = finder.FindFile(fileName, true);
                if (actualPath != null)
                    File.Move(actualPath, Path.Combine(directory, fileName));
            }
        }

        if (File.Exists(Path.Combine(directory, "BSP.xml")))
        {
            try
            {
                BoardSupportPackage bsp = LoadedBSP.LoadBSPObject(directory);
                if (FixupExamplePaths(directory, bsp))
                    XmlTools.SaveObject(bsp, Path.Combine(directory, "BSP.xml"), new Type[0]);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to patch BSP in " + directory);
            }
        }
    }

    /// <summary>
    /// Runs two passes, Examples then TestExamples, and edits the arrays in place. Backslashes
    /// become forward slashes, and if an example's sample.xml is not directly in its folder, a copy
    /// found deeper is moved up. Returns true if anything changed, so the caller saves the BSP only
    /// then.
    /// </summary>
    private static bool FixupExamplePaths(string directory, BoardSupportPackage bsp)
    {
        bool changed = false;
        // Both passes are skipped when Examples is null, even if TestExamples is set.
        if (bsp.Examples != null)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                string[] examples = pass == 1 ? bsp.TestExamples : bsp.Examples;
                if (examples == null)
                    continue;

                for (int i = 0; i < examples.Length; i++)
                {
                    string example = examples[i];
                    if (example.Contains("\\"))
                    {
                        example = example.Replace('\\', '/');
                        examples[i] = example;
                        changed = true;
                    }

                    // Errors for one example are ignored so the rest are still processed.
                    try
                    {
                        string exampleDirectory = Path.Combine(directory, example);
                        string sampleFile = Path.Combine(exampleDirectory, "sample.xml");
                        if (!File.Exists(sampleFile))
                        {
                            string foundFile = Cleaner.FindFileInDirectory(exampleDirectory, "sample.xml", true);
                            if (foundFile != null)
                            {
                                File.Move(foundFile, sampleFile);
                                changed = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Finds the current catalog entry for the tool, first from one cached catalog query and then
    /// from a second with the other flag, and installs it through the same batch path as other
    /// jobs.
    /// </summary>
    public static void InstallAuxiliaryPackage(AuxiliaryPackageType type, string targetDirectory)
    {
        var package = PackageCatalogProvider.GetCatalog(false, PackageCatalogProvider.CatalogSource.Cached)?.Packages?
            .OfType<DownloadablePackageCatalog.AuxiliaryToolPackageSummary>()
            .FirstOrDefault(p => p.PackageID == type.ToString() && !p.IsOldVersion);

        if (package == null)
        {
            package = PackageCatalogProvider.GetCatalog(true, PackageCatalogProvider.CatalogSource.Cached)?.Packages?
                .OfType<DownloadablePackageCatalog.AuxiliaryToolPackageSummary>()
                .FirstOrDefault(p => p.PackageID == type.ToString() && !p.IsOldVersion);
        }

        if (package == null)
            throw new Exception("Could not find the package in the package catalog. Please check your firewall settings.");

        // InstallPackages returns only the jobs that succeeded, so anything other than one entry
        // means this single job failed.
        if (InstallPackages(new[] { package.ToInstallationJob(targetDirectory, false) }.ToList(), false).Count != 1)
            throw new Exception("Package installation failed");

        // The summary file lets GetInstalledPackages report the installed version later.
        if (targetDirectory != null)
            package.CreateSummaryFile(targetDirectory);
    }

    /// <summary>
    /// Tries each URL in turn and returns the path of the first download that passes
    /// VerifyDownloadedFile; the file goes to targetPath or to a new temp file. Cancellation, or
    /// failure on the last mirror, deletes the file and rethrows. Each mirror's thread limit can
    /// lower the thread count: with threads = 8 and a limit of 4, four threads are used; a limit of
    /// 0 keeps 8.
    /// </summary>
    public static string DownloadFile(URLWithParameters[] urls, long size, string hash, int threads, IItemizedProgressReporter reporter = null, string targetPath = null, FileReadyCallback callback = null)
    {
        string path = targetPath ?? AppHost.GetTempFileName();
        if (DataExtensions.IsNullOrEmpty(urls))
            throw new Exception("Empty URL list");

        for (int i = 0; i < urls.Length; i++)
        {
            string url = urls[i].URL;
            int threadCount = threads;
            if (urls[i].DownloadThreadLimit > 0 && urls[i].DownloadThreadLimit < threadCount)
                threadCount = urls[i].DownloadThreadLimit;

            bool isLastMirror = i == urls.Length - 1;
            try
            {
                // The multi-threaded downloader is used only for files over 128 KiB that have a
                // hash or a callback to check them, and only with more than one thread.
                if (size > 131072L && (!string.IsNullOrEmpty(hash) || callback != null) && threadCount > 1)
                {
                    try
                    {
                        using (FileDownloader.DownloadTask task = AppHost.Downloader.CreateTask(url, path, size))
                        {
                            if (reporter != null)
                            {
                                reporter.Aborted += () => task.Abort();
                                task.SpeedReported += (sender, done, total, speed) => reporter.ReportTaskProgress(done, total, string.Format("Average speed: {0}KB/s", speed / 1024L));
                            }

                            if (reporter?.IsAborted ?? false)
                                throw new OperationCanceledException();

                            reporter?.AppendLogLine("Downloading " + url + " using " + threadCount + " parallel threads...");
                            task.Start(threadCount);
                            task.Wait();

                            Exception[] errors = task.GetErrors();
                            // The last HTTP status among the failed threads is reported with the
                            // error; 0 means none was an HTTP response.
                            if (errors != null)
                            {
                                int statusCode = 0;
                                foreach (Exception error in errors)
                                {
                                    reporter?.AppendLogLine("Multi-thread download exception: " + error.Message);
                                    if ((error as WebException)?.Response is HttpWebResponse response)
                                        statusCode = (int)response.StatusCode;
                                }
                                ReportFileError(FileErrorKind.Download, url, threadCount, statusCode);
                                throw new Exception("One or more download threads failed");
                            }
                        }

                        // With a callback the caller checks the file itself; otherwise size and
                        // hash are checked here.
                        if (callback != null)
                            callback(path);
                        else
                            VerifyDownloadedFile(url, threadCount, size, hash, path);

                        reporter?.ReportTaskCompletion(true);
                        return path;
                    }
                    catch (Exception ex)
                    {
                        reporter?.AppendLogLine("Multi-thread download exception: " + ex.Message);
                        try
                        {
                            File.Delete(path);
                        }
                        catch
                        {
                        }
                    }
                }

                // The abort check is repeated because the catch above also swallows cancellation.
                if (reporter?.IsAborted ?? false)
                    throw new OperationCanceledException();

                reporter?.AppendLogLine("Trying to download the file with a single thread...");
                using (WebClient client = AppHost.CreateWebClient())
                {
                    DownloadWithWebClient(reporter, path, url, client);
                    VerifyDownloadedFile(url, 1, size, hash, path);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }

                // Errors on earlier mirrors move on to the next URL; cancellation stops at once
                // whatever mirror is current.
                if (!isLastMirror && !(ex is OperationCanceledException))
                    continue;

                reporter?.ReportTaskCompletion(false);
                throw;
            }

            reporter?.ReportTaskCompletion(true);
            return path;
        }

        throw new Exception("Could not download any of the URLs");
    }

    /// <summary>
    /// Runs WebClient's asynchronous download and polls for completion every 300 ms so an abort can
    /// cancel it. A failed download whose error carries a redirect URL is retried at that URL, at
    /// most 10 times; any other error is reported with its HTTP status and rethrown.
    /// </summary>
    private static void DownloadWithWebClient(IItemizedProgressReporter reporter, string targetPath, string url, WebClient client)
    {
        string currentUrl = url;
        for (int redirects = 0; ; redirects++)
        {
            var completedEvent = new ManualResetEvent(false);
            Exception error = null;
            if (reporter != null)
            {
                client.DownloadProgressChanged += new ProgressBridge(reporter).OnDownloadProgressChanged;
                reporter.Aborted += () => completedEvent.Set();
            }

            client.DownloadFileCompleted += (sender, e) =>
            {
                error = e.Error;
                completedEvent.Set();
            };
            client.DownloadFileAsync(new Uri(currentUrl), targetPath);

            // Keeps waiting until the completion event is set and no abort is pending; an abort
            // also sets the event, so it is seen within one poll.
            while (!completedEvent.WaitOne(300) || (reporter != null && reporter.IsAborted))
            {
                if (reporter != null && reporter.IsAborted)
                {
                    client.CancelAsync();
                    throw new OperationCanceledException();
                }
            }

            if (error == null)
                return;

            if (redirects < 10)
            {
                string redirectUrl = FileDownloader.GetRedirectUrl(error);
                if (redirectUrl != null)
                {
                    currentUrl = redirectUrl;
                    continue;
                }
            }

            int statusCode = 0;
            if ((error as WebException)?.Response is HttpWebResponse response)
                statusCode = (int)response.StatusCode;

            ReportFileError(FileErrorKind.Download, currentUrl, 1, statusCode);
            throw error;
        }
    }

    /// <summary>
    /// Sends a report of the failed file, its thread count and HTTP status; an error from this
    /// request goes up to the caller in place of the download error.
    /// </summary>
    private static void ReportFileError(FileErrorKind kind, string url, int threads, int statusCode)
    {
        using (WebClient client = AppHost.CreateWebClient())
            client.DownloadString(string.Format("http://reports.example/hwsupport/fileerror.php?error={0}&url={1}&threads={2}&code={3}", (int)kind, Uri.EscapeDataString(url), threads, statusCode));
    }

    /// <summary>
    /// A size of 0 or less turns off both checks. Otherwise the length must match exactly, and if a
    /// hash is given the file's MD5, written as lowercase hex, must equal it ignoring case.
    /// </summary>
    private static void VerifyDownloadedFile(string url, int threads, long expectedSize, string expectedHash, string path)
    {
        if (expectedSize <= 0L)
            return;

        using (FileStream stream = File.OpenRead(path))
        {
            if (stream.Length != expectedSize)
                throw new Exception(string.Format("Unexpected download size: {0}, expected {1}", stream.Length, expectedSize));

            if (string.IsNullOrEmpty(expectedHash))
                return;

            var actualHash = new StringBuilder();
            foreach (byte b in MD5.Create().ComputeHash(stream))
                actualHash.AppendFormat("{0:x2}", b);

            if (StringComparer.InvariantCultureIgnoreCase.Compare(actualHash.ToString(), expectedHash) != 0)
            {
                ReportFileError(FileErrorKind.HashMismatch, url, threads, 0);
                throw new Exception(string.Format("Mismatching hash after a multi-threaded download: {0}, expected {1}", actualHash, expectedHash));
            }
        }
    }

    /// <summary>
    /// Repeats the action until it succeeds or the user picks anything but Retry in the error
    /// dialog, which then rethrows the last error; the reporter is not used.
    /// </summary>
    private static void RunWithRetry(Action action, IItemizedProgressReporter reporter)
    {
        while (true)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex)
            {
                if (AppHost.Invoke(() => ShowRetryDialog(ex)) != CommonDialogResult.Retry)
                    throw;
            }
        }
    }

    private static CommonDialogResult ShowRetryDialog(Exception error)
    {
        var dlg = new AdvancedMessageBox(AppHost.GUIService, error.Message, "VisualGDB", CommonMessageBoxImageType.Error, null,
            new AdvancedMessageBox.ButtonDescription[] { CommonDialogResult.Retry, CommonDialogResult.Cancel });
        AppHost.GUIService.ShowModalWindowSync(dlg);
        // A dialog closed without a button counts as Abort, so RunWithRetry stops.
        return (CommonDialogResult?)dlg.PressedButtonResult ?? CommonDialogResult.Abort;
    }

    /// <summary>
    /// Downloads one package and installs it into targetDirectory. With deleteExisting the old
    /// folder is moved to the trash first, and again on failure. The downloaded file is always
    /// deleted at the end, and installation start and completion are logged only for summaries with
    /// a package ID.
    /// </summary>
    public static void InstallPackage(TrackablePackageActionSummary summary, URLWithParameters[] urls, long size, string hash, int threads, string targetDirectory, bool deleteExisting, ExtractionMode mode, int nestingDepth = 0, IItemizedProgressReporter reporter = null)
    {
        string packagePath = null;
        if (summary.PackageID != null)
            PackageActionLogger.LogInstallation(summary, targetDirectory, PackageInstallationPhase.Starting);

        try
        {
            packagePath = DownloadFile(urls, size, hash, threads, reporter, null, null);
            reporter?.AppendLogLine("Downloaded " + packagePath);
            reporter?.AppendLogLine("Preparing to install " + packagePath + " to " + targetDirectory + "...");

            if (deleteExisting)
            {
                if (Directory.Exists(targetDirectory))
                {
                    // Progress of -1 of -1 shows an undetermined bar while the old folder is
                    // removed.
                    reporter?.ReportTaskProgress(-1L, -1L, null);
                    RunWithRetry(() => Cleaner.DeleteToTrash(targetDirectory, TempDirectory, true), reporter);
                }
                reporter?.ReportTaskCompletion(true);
            }

            // Self-extracting mode checks the two leading bytes of a Windows executable header; a
            // download without them is installed as a normal archive.
            if (mode != ExtractionMode.Plain)
            {
                byte[] signature = new byte[2];
                using (FileStream stream = File.OpenRead(packagePath))
                {
                    if (stream.Read(signature, 0, 2) != 2)
                        throw new Exception("Cannot read package signature");
                }

                if (signature[0] == 77 && signature[1] == 90)
                {
                    // The file is renamed to .exe so it can be started; packagePath follows so the
                    // finally block deletes the renamed file.
                    string executable = Path.ChangeExtension(packagePath, ".exe");
                    File.Move(packagePath, executable);
                    packagePath = executable;

                    string workingDirectory = targetDirectory;
                    if (workingDirectory != null)
                    {
                        // With a nesting depth the program unpacks into a sfx<process id>.tmp
                        // folder inside the target, and only the folders at that depth are then
                        // moved up.
                        if (nestingDepth != 0)
                            workingDirectory = Path.Combine(workingDirectory, "sfx" + Process.GetCurrentProcess().Id.ToString() + ".tmp");
                        reporter?.ReportTaskProgress(-1L, -1L, null);
                        Directory.CreateDirectory(workingDirectory);
                    }

                    Process.Start(new ProcessStartInfo { FileName = executable, WorkingDirectory = workingDirectory }).WaitForExit();
                    if (nestingDepth != 0 && workingDirectory != null)
                    {
                        MoveNestedContents(workingDirectory, nestingDepth, targetDirectory);
                        Directory.Delete(workingDirectory, true);
                    }

                    reporter?.ReportTaskCompletion(true);
                    return;
                }
            }

            // Archive extraction is retried on the user's request, keeping deleteExisting as the
            // delete-on-failure flag and stripping nestingDepth leading folders from each entry.
            RunWithRetry(() => InstallPackageFile(packagePath, targetDirectory, deleteExisting, CreatePathStripper(nestingDepth), reporter, null, null), reporter);
            if (summary.PackageID != null)
                PackageActionLogger.LogInstallation(summary, targetDirectory, PackageInstallationPhase.Completed);
        }
        catch (Exception ex)
        {
            if (deleteExisting)
            {
                try
                {
                    Cleaner.DeleteToTrash(targetDirectory, TempDirectory, true);
                }
                catch
                {
                }
            }
            reporter?.ReportTaskCompletion(false);
            Dialogs2.ReportException(ex);
            throw;
        }
        finally
        {
            try
            {
                if (packagePath != null)
                    File.Delete(packagePath);
            }
            catch
            {
            }
        }

        // Reached only on the archive path; the self-extracting path reports completion before its
        // early return.
        reporter?.ReportTaskCompletion(true);
    }

    /// <summary>
    /// Depth 0 moves the folder itself into the target; each extra level moves its subfolders
    /// instead. For example, depth 1 on the sfx folder moves each of its top-level folders into
    /// targetDirectory.
    /// </summary>
    private static void MoveNestedContents(string directory, int depth, string targetDirectory)
    {
        if (depth == 0)
        {
            Cleaner.MoveDirectory(directory, targetDirectory);
            return;
        }

        foreach (string subdirectory in Directory.GetDirectories(directory))
            MoveNestedContents(subdirectory, depth - 1, targetDirectory);
    }

    /// <summary>
    /// Runs the jobs in order and returns those that finished. Before starting it asks once per
    /// existing folder that is to be replaced; refusing cancels the whole batch. The step list
    /// lists, for each job, a download step, an optional removal step and an install step, in the
    /// same order as InstallPackage reports completions.
    /// </summary>
    public static List<PackageInstallJob> InstallPackages(List<PackageInstallJob> jobs, bool silent = false)
    {
        int threads = AppHost.ActionRunner.Settings.Common.Other.DownloadThreads;
        var actions = new List<string>();
        var installed = new List<PackageInstallJob>();
        if (jobs.Count == 0)
            return installed;

        var replaceFlags = new bool[jobs.Count];
        for (int i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            actions.Add("Downloading " + job.Description + "...");
            if (Directory.Exists(job.TargetDirectory) && job.Replace)
            {
                if (!Dialogs2.Confirm(jobs[i].TargetDirectory + " already exists. Replace?"))
                    throw new OperationCanceledException();

                replaceFlags[i] = true;
                actions.Add("Removing previous " + job.Description + "...");
            }

            actions.Add("Installing " + job.Description + "...");
        }

        var installAction = new ItemizedAction<object>(reporter => InstallAll(jobs, threads, replaceFlags, installed, reporter));
        // Silent runs have no reporter and ignore all errors; the returned list then shows which
        // jobs worked.
        if (silent)
        {
            try
            {
                installAction(null);
            }
            catch
            {
            }
        }
        else
        {
            // The empty error handler only sees errors; the returned list still holds just the
            // jobs that succeeded.
            AppHost.ActionRunner.RunItemized<object>(installAction, "Installing Packages", new ErrorHandler((Exception ex, ref bool handled) => { }), actions.ToArray());
        }

        return installed;
    }

    /// <summary>
    /// Cancellation stops the loop and propagates; other failures are logged and the loop moves on,
    /// and at the end one PackageInstallationException carries the count of successes and every
    /// message.
    /// </summary>
    private static object InstallAll(List<PackageInstallJob> jobs, int threads, bool[] replaceFlags, List<PackageInstallJob> installed, IItemizedProgressReporter reporter)
    {
        if (reporter != null)
            reporter.ThrowIfCanceled = true;

        var faults = new List<Exception>();
        bool anyFailed = false;
        for (int i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            try
            {
                InstallPackage(new TrackablePackageActionSummary(job.Summary, job.PackageId), job.Urls, job.Size, job.Hash, threads, job.TargetDirectory, replaceFlags[i], job.Format, job.NestingDepth, reporter);
                installed.Add(job);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (reporter != null)
                    reporter.AppendLogLine("Cannot install " + job.Description + ": " + ex.Message);
                Diagnostics2.Log.Error(ex, "Failed to install a package");
                faults.Add(ex);
                anyFailed = true;
            }
        }

        if (anyFailed)
            throw new PackageInstallationException(installed.Count, faults);
        return null;
    }

    /// <summary>
    /// Parses the ID case-insensitively (for example "CMAKE" finds the cmake entry) and asks that
    /// tool for its folder; an unknown ID or a null folder throws.
    /// </summary>
    public static string GetAuxiliaryInstallDirectory(string packageID, string version)
    {
        var type = EnumNameLookup<AuxiliaryPackageType>.CaseInsensitiveLookup.ParseIgnoreCase(packageID);
        if (type.HasValue && AuxiliaryPackages.PackagesByType.TryGetValue(type.Value, out var package))
            return package.GetInstallDirectory(version) ?? throw new Exception("Don't know where to install " + packageID);
        throw new Exception("Don't know where to install " + packageID);
    }

    /// <summary>
    /// Extracts a local package file into a pkg- folder under the data directory, then lets
    /// KindPackageLocator move it to the folder its kind and descriptor give.
    /// </summary>
    public static void InstallPackageFromTemp(string packagePath, PackageKind kind, IItemizedProgressReporter reporter = null)
    {
        string tempDirectory = string.Format("{0}\\temp\\pkg-{2}", AppHost.DataDirectory, kind, Path.GetFileName(packagePath));
        try
        {
            InstallPackageFile(packagePath, tempDirectory, true, null, reporter, new KindPackageLocator(kind), null);
        }
        catch
        {
            try
            {
                Directory.Delete(tempDirectory, true);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Runs InstallPackageFromTemp as a one-step itemized action so the user sees progress.
    /// </summary>
    public static void InstallPackageWithProgress(string packagePath, PackageKind kind)
    {
        AppHost.ActionRunner.RunItemized<object>(new ItemizedAction<object>(reporter =>
        {
            InstallPackageFromTemp(packagePath, kind, reporter);
            return null;
        }), "Installing Package", default(ErrorHandler), new[] { "Installing " + Path.GetFileName(packagePath) });
    }

    public static string TempDirectory => Path.Combine(AppHost.ToolsDirectory, "temp");

    /// <summary>
    /// Moves the folder to the trash under TempDirectory.
    /// </summary>
    public static void CleanupPackageFolder(string directory)
    {
        Cleaner.DeleteToTrash(directory, TempDirectory, false);
    }

    /// <summary>
    /// Returns null for a null path, false when the folder is missing or empty, and true when it
    /// holds any file or folder.
    /// </summary>
    private static bool? IsNonEmptyDirectory(string directory)
    {
        if (directory == null)
            return null;
        if (!Directory.Exists(directory))
            return false;
        if (Directory.GetFileSystemEntries(directory).Length != 0)
            return true;
        return false;
    }

    /// <summary>
    /// Updates the given tools in place and returns those that succeeded. A product update entry is
    /// set aside and offered after the tool updates. The step list must follow the order of
    /// completions reported by UpdateTools.
    /// </summary>
    public static List<DownloadablePackageCatalog.PackageSummary> UpdateInstalledTools(IEnumerable<DownloadablePackageCatalog.PackageSummary> packages, bool silent = false)
    {
        var actions = new List<string>();
        var pending = new List<DownloadablePackageCatalog.PackageSummary>();
        DownloadablePackageCatalog.ProductUpdateSummary productUpdate = null;

        if (packages != null)
        {
            foreach (var pkg in packages)
            {
                if (pkg is DownloadablePackageCatalog.ProductUpdateSummary update)
                {
                    productUpdate = update;
                    continue;
                }

                pending.Add(pkg);
                if (pkg is DownloadablePackageCatalog.ToolchainSummary)
                {
                    actions.Add("Downloading " + pkg.PackageDescription + " toolchain...");
                    // A toolchain gets a removal step only if it is not side-by-side and its
                    // current folder holds something; in that case its install step is labelled as
                    // an update.
                    if (!pkg.IsSideBySideInstallation && IsNonEmptyDirectory(pkg.ExistingInstallation?.Directory).GetValueOrDefault())
                    {
                        actions.Add("Removing previous " + pkg.PackageDescription + " toolchain...");
                        actions.Add("Updating " + pkg.PackageDescription + "...");
                        continue;
                    }
                    actions.Add("Installing " + pkg.PackageDescription + " toolchain...");
                }
                else
                {
                    actions.Add("Downloading " + pkg.PackageDescription + "...");
                    // Other packages get a removal step unless they, or their current install, are
                    // side-by-side, matching the deleteExisting value UpdateTools passes.
                    if (!pkg.IsSideBySideInstallation && pkg.ExistingInstallation?.IsSideBySideTool != true)
                        actions.Add("Removing previous " + pkg.PackageDescription + "...");
                    actions.Add("Updating " + pkg.PackageDescription + "...");
                }
            }
        }

        var updated = new List<DownloadablePackageCatalog.PackageSummary>();
        if (actions.Count != 0)
        {
            int threads = AppHost.ActionRunner.Settings.Common.Other.DownloadThreads;
            var updateAction = new ItemizedAction<object>(reporter => UpdateTools(pending, updated, threads, reporter));
            if (silent)
            {
                try
                {
                    updateAction(null);
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "exception while updating packages");
                }
            }
            else
                AppHost.ActionRunner.RunItemized<object>(updateAction, "Updating Tools", default(ErrorHandler), actions.ToArray());
        }

        // The update prompt comes after the tools are updated; its checkbox hides future product
        // updates only when the answer is No.
        if (productUpdate != null)
        {
            var dlg = new AdvancedMessageBox(AppHost.GUIService, "Do you want to update VisualGDB to version " + productUpdate.PackageVersion + "?\r\nThis will close all Visual Studio instances without any further confirmation.",
                "VisualGDB", CommonMessageBoxImageType.Question, "Hide product updates from the automatically suggested update list",
                new AdvancedMessageBox.ButtonDescription[] { CommonDialogResult.Yes, CommonDialogResult.No });
            AppHost.GUIService.ShowModalWindowSync(dlg);
            if (dlg.PressedButtonResult is CommonDialogResult result)
            {
                if (result == CommonDialogResult.No && dlg.CheckBoxIsChecked)
                {
                    AppHost.ActionRunner.Settings.Common.Other.ShowProductUpdates = false;
                    AppHost.ActionRunner.Settings.Save();
                }
                else if (result == CommonDialogResult.Yes)
                {
                    int threads = AppHost.ActionRunner.Settings.Common.Other.DownloadThreads;
                    string downloadedFile = AppHost.ActionRunner.RunItemized<string>(
                        new ItemizedAction<string>(reporter => DownloadFile(productUpdate.BuildURLList(), productUpdate.PackageSize, productUpdate.PackageHash, threads, reporter, null, null)),
                        "Downloading update..", default(ErrorHandler), new[] { "Downloading installer" });
                    // The installer is renamed to .msi, started passively with msiexec, and
                    // BackgroundUpdateStartedException then stops the caller while the installer
                    // runs.
                    string installer = Path.ChangeExtension(downloadedFile, ".msi");
                    File.Move(downloadedFile, installer);
                    Process.Start("msiexec", "/passive /i \"" + installer + "\"");
                    throw new BackgroundUpdateStartedException();
                }
            }
        }

        return updated;
    }

    /// <summary>
    /// Installs each pending package over its existing copy; cancellation stops at once, other
    /// failures are logged to the reporter and turn into one error after the loop.
    /// </summary>
    private static object UpdateTools(List<DownloadablePackageCatalog.PackageSummary> pending, List<DownloadablePackageCatalog.PackageSummary> updated, int threads, IItemizedProgressReporter reporter)
    {
        bool anyFailed = false;
        foreach (var pkg in pending)
        {
            try
            {
                // Without a known current folder there is nowhere to update, so the package counts
                // as failed.
                if (pkg.ExistingInstallation?.Directory == null)
                    throw new Exception("Unknown directory for " + pkg.PackageDescription);

                if (pkg is DownloadablePackageCatalog.ToolchainSummary)
                {
                    InstallToolchain(new TrackablePackageActionSummary(pkg, null), pkg.BuildURLList(), pkg.PackageSize, pkg.PackageHash, threads, pkg.ExistingInstallation.Directory, reporter,
                        !pkg.IsSideBySideInstallation && IsNonEmptyDirectory(pkg.ExistingInstallation.Directory).GetValueOrDefault());
                }
                else
                {
                    // A multi-version tool whose version changes gets a new subfolder; for
                    // example, with existing version 7.0 and new version 8.1 it goes to the
                    // multi-version folder plus "8.1". A side-by-side tool instead uses the folder
                    // its registered package gives for the new version.
                    string directory = pkg.ExistingInstallation.Directory;
                    if (pkg.ExistingInstallation.MultiVersionDirectory != null && pkg.ExistingInstallation.ExistingVersion != pkg.PackageVersion)
                        directory = Path.Combine(pkg.ExistingInstallation.MultiVersionDirectory, pkg.PackageVersion);
                    if (pkg.ExistingInstallation.IsSideBySideTool)
                        directory = GetAuxiliaryInstallDirectory(pkg.PackageID, pkg.PackageVersion);

                    InstallPackage(new TrackablePackageActionSummary(pkg, null), pkg.BuildURLList(), pkg.PackageSize, pkg.PackageHash, threads, directory, !pkg.IsSideBySideInstallation, ExtractionMode.Plain, 0, reporter);
                    if (pkg is DownloadablePackageCatalog.AuxiliaryToolPackageSummary auxiliarySummary)
                        auxiliarySummary.CreateSummaryFile(directory);
                }

                updated.Add(pkg);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (reporter != null)
                    reporter.AppendLogLine("Cannot update " + pkg.PackageDescription + ": " + ex.Message);
                anyFailed = true;
            }
        }

        if (anyFailed)
            throw new Exception("Some tools could not be updated. Check error log for more details.");
        return null;
    }

    /// <summary>
    /// Downloads a toolchain installer, optionally moves the old folder to the trash, and runs the
    /// installer into targetDirectory while relaying its progress. The installer file is always
    /// deleted, and failure is reported to the reporter.
    /// </summary>
    private static void InstallToolchain(TrackablePackageActionSummary summary, URLWithParameters[] urls, long size, string hash, int threads, string targetDirectory, IItemizedProgressReporter reporter, bool deleteExisting)
    {
        bool succeeded = false;
        string installerPath = null;
        try
        {
            string downloadedFile = DownloadFile(urls, size, hash, threads, reporter, null, null);
            installerPath = Path.ChangeExtension(downloadedFile, ".exe");
            File.Move(downloadedFile, installerPath);
            PackageActionLogger.LogInstallation(summary, targetDirectory, PackageInstallationPhase.Starting);

            if (deleteExisting)
            {
                if (Directory.Exists(targetDirectory))
                {
                    reporter?.ReportTaskProgress(-1L, -1L, null);
                    RunWithRetry(() => Cleaner.DeleteToTrash(targetDirectory, TempDirectory, true), reporter);
                }
                if (reporter != null)
                    reporter.ReportTaskCompletion(true);
            }

            // Each of five rounds creates the folder and writes and deletes a probe file, sleeping
            // 500 ms after a failed round.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(targetDirectory);
                    string probeFile = Path.Combine(targetDirectory, "toolchain.txt");
                    File.WriteAllText(probeFile, "Toolchain directory created");
                    File.Delete(probeFile);
                }
                catch
                {
                    Thread.Sleep(500);
                }
            }

            // The check comes after the download and removal, so a non-primary platform has
            // already lost any old folder when this throws.
            if (!Platform2.IsPrimaryPlatform)
                throw new NotSupportedException("Pre-packaged toolchain installation only works on Windows");

            using (var installer = new NativeSharedMemory(installerPath))
            {
                // The installer is told that files are locked when an existing file could not be
                // opened for writing; a null result (no files) counts as not locked.
                bool? accessible = CheckFilesAccessible(targetDirectory);
                installer.Start(targetDirectory, accessible.HasValue && !accessible.Value);
                while (!installer.WaitForExit(100))
                {
                    if (reporter != null)
                        reporter.ReportTaskProgress(installer.GetProgress(10000), 10000L, null);
                }

                // A non-null error string from the installer turns into an exception, so the run
                // is not logged as completed.
                string error = installer.Error;
                if (error != null)
                    throw new Exception(error);
            }

            PackageActionLogger.LogInstallation(summary, targetDirectory, PackageInstallationPhase.Completed);
            if (reporter != null)
                reporter.ReportTaskCompletion(true);
            succeeded = true;
        }
        finally
        {
            try
            {
                if (installerPath != null)
                    File.Delete(installerPath);
            }
            catch
            {
            }

            if (!succeeded)
                reporter?.ReportTaskCompletion(false);
        }
    }

    /// <summary>
    /// Searches depth-first and tests only the first file of the first folder that has any: true if
    /// it opens for read-write, false if not. Returns null if no folder in the tree holds a file.
    /// </summary>
    private static bool? CheckFilesAccessible(string directory)
    {
        string[] files = Directory.GetFiles(directory);
        if (files.Length != 0)
        {
            try
            {
                using (new FileStream(files[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        foreach (string subdirectory in Directory.GetDirectories(directory))
        {
            bool? result = CheckFilesAccessible(subdirectory);
            if (result.HasValue)
                return result;
        }

        return null;
    }

    /// <summary>
    /// True only for IDs that map to a registered package reporting side-by-side; AuxiliaryPackage
    /// instances always report false.
    /// </summary>
    public static bool IsSideBySideToolPackage(DownloadablePackageCatalog.AuxiliaryToolPackageSummary summary)
    {
        var type = EnumNameLookup<AuxiliaryPackageType>.CaseInsensitiveLookup.ParseIgnoreCase(summary.PackageID);
        return type.HasValue && AuxiliaryPackages.PackagesByType.TryGetValue(type.Value, out var package) && package.IsSideBySide;
    }

    /// <summary>
    /// Strips a fixed number of leading folder names from archive entry paths during extraction.
    /// </summary>
    private class PathTrimmer
    {
        private readonly int m_Depth;

        public PathTrimmer(int depth)
        {
            m_Depth = depth;
        }

        /// <summary>
        /// Moves past one backslash per level. For example, depth 1 turns "pkg\bin\tool.exe" into
        /// "bin\tool.exe". It stops early when no backslash is left or the only one ends the path,
        /// so "pkg\" stays unchanged and shorter paths keep what remains.
        /// </summary>
        public void SkipSegments(string archivePath, ref string relativePath)
        {
            int start = 0;
            for (int i = 0; i < m_Depth; i++)
            {
                int index = relativePath.IndexOf('\\', start);
                if (index == -1 || index == relativePath.Length - 1)
                    break;
                start = index + 1;
            }
            relativePath = relativePath.Substring(start);
        }
    }

    /// <summary>
    /// A tool installed under a fixed folder in the tools directory, whose location is kept in one
    /// settings value read by AutoLocate and written by AssignPath. That value holds either the
    /// executable or the folder, as given by m_PreferredPathType. ConvertPath converts between the
    /// two forms using the executable's path inside the folder.
    /// </summary>
    public class AuxiliaryPackage : IAuxiliaryPackage
    {
        readonly AuxiliaryPackageType m_Type;
        public AuxiliaryPackageType PackageType => m_Type;

        readonly string m_PathFieldName, m_BinaryType;
        readonly Func<string> AutoLocate;
        readonly Action<string> AssignPath;
        public string DisplayName;
        /// <summary>
        /// How many folders the executable is nested below the install folder; ConvertPath climbs
        /// this many plus one to get from executable to folder.
        /// </summary>
        readonly int m_SkipDirectoriesInFolder;
        readonly PathMode m_PreferredPathType;

        public AuxiliaryPackage(AuxiliaryPackageType type, string globalVariableName,
            string binaryPathWithin, Func<string> autoLocateRawPath = null, Action<string> assignRawPath = null, PathMode preferredPathType = PathMode.Executable)
        {
            m_Type = type;
            m_PreferredPathType = preferredPathType;
            m_PathFieldName = DisplayName = globalVariableName;
            m_BinaryType = binaryPathWithin;
            m_SkipDirectoriesInFolder = 0;
            // Counts the folders in the inner path. For example, "bin\cmake.exe" gives "bin", then
            // an empty string, so the count is 1.
            for (string path = Path.GetDirectoryName(binaryPathWithin); !String.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
                m_SkipDirectoriesInFolder++;
            AutoLocate = autoLocateRawPath;
            AssignPath = assignRawPath;
        }

        public string InstallDirectory => NativePath.CombineAll(new[] { AppHost.ToolsDirectory, m_PathFieldName });

        /// <summary>
        /// A tool without a settings getter always counts as installed; otherwise the stored path,
        /// turned into a folder, must be the default install folder.
        /// </summary>
        public bool IsInstalled => AutoLocate == null || NativePath.IsSamePath(ConvertPath(AutoLocate(), m_PreferredPathType, PathMode.Directory), InstallDirectory);

        public bool IsSideBySide => false;

        /// <summary>
        /// Tries the path in the settings, converted to the executable; if there is none, the
        /// default location under the install folder. Succeeds only if that file exists, and logs
        /// rather than throws on errors.
        /// </summary>
        public bool TryLocate(out string path)
        {
            try
            {
                string actualPath = ConvertPath(AutoLocate?.Invoke(), m_PreferredPathType, PathMode.Executable) ?? Path.Combine(InstallDirectory, m_BinaryType);
                if (File.Exists(actualPath))
                {
                    path = actualPath;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, $"failed to locate {DisplayName}");
            }

            path = null;
            return false;
        }

        /// <summary>
        /// Installs into tgtPath or the default folder and deletes that folder if installation
        /// fails. On success it stores the new location in the preferred form, saves settings, and
        /// returns the executable's path.
        /// </summary>
        public string Install(string tgtPath = null)
        {
            string path = tgtPath ?? InstallDirectory;
            try
            {
                InstallAuxiliaryPackage(PackageType, path);
            }
            catch
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch
                {
                }

                throw;
            }

            AssignPath?.Invoke(ConvertPath(path, PathMode.Directory, m_PreferredPathType));
            AppHost.ActionRunner.Settings.Save();
            return ConvertPath(path, PathMode.Directory, PathMode.Executable);
        }

        /// <summary>
        /// Asks the user for the executable, filtered to its file name; cancelling throws
        /// OperationCanceledException. The chosen path is stored in the preferred form and settings
        /// are saved.
        /// </summary>
        public string BrowseForLocation()
        {
            string path1 = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Locate " + DisplayName, DisplayName + "|" + Path.GetFileName(m_BinaryType)));
            if (path1 == null) throw new OperationCanceledException();
            AssignPath?.Invoke(ConvertPath(path1, PathMode.Executable, m_PreferredPathType));
            AppHost.ActionRunner.Settings.Save();
            return path1;
        }

        /// <summary>
        /// Checks that the executable exists for the given path before storing it in the preferred
        /// form, so an invalid path never reaches the settings.
        /// </summary>
        public void SetLocation(string path, PathMode typeOfPath)
        {
            string actualPath = ConvertPath(path, typeOfPath, PathMode.Executable);
            if (!File.Exists(actualPath))
                throw new FileNotFoundException("Missing " + actualPath);
            AssignPath?.Invoke(ConvertPath(path, typeOfPath, m_PreferredPathType));
            AppHost.ActionRunner.Settings.Save();
        }

        /// <summary>
        /// Null or same-type paths pass through. Executable to folder removes the file name plus
        /// m_SkipDirectoriesInFolder levels: with "bin\cmake.exe", "C:\T\CMake\bin\cmake.exe"
        /// becomes "C:\T\CMake". Folder to executable appends the inner path.
        /// </summary>
        public string ConvertPath(string path, PathMode sourcePathType, PathMode targetPathType)
        {
            if (path == null || sourcePathType == targetPathType)
                return path;
            if (targetPathType == PathMode.Directory)
            {
                for (int i = 0; i <= m_SkipDirectoriesInFolder; i++)
                    path = Path.GetDirectoryName(path);
                return path;
            }
            else
                return Path.Combine(path, m_BinaryType);
        }

        /// <summary>
        /// Returns the located tool, or installs it if allowed, in the requested path form. With
        /// throwOnError false, any failure, including a failed install, gives null.
        /// </summary>
        public string Resolve(bool installIfMissing, bool throwOnError, PathMode pathMode)
        {
            try
            {
                if (TryLocate(out var path))
                    return ConvertPath(path, PathMode.Executable, pathMode);
                if (!installIfMissing)
                {
                    if (!throwOnError)
                        return null;
                    throw new Exception($"{DisplayName} is not installed");
                }
                else
                    return ConvertPath(Install(), PathMode.Executable, pathMode);
            }
            catch when (!throwOnError)
            {
                return null;
            }
        }

        /// <summary>
        /// The mode sets what happens when the tool is missing: FindExisting returns null,
        /// ThrowIfMissing throws, and Browse asks at once. Interactive runs in other modes, except
        /// the two automatic ones, offer download, browse or cancel. Every other case installs.
        /// </summary>
        public string LocateOrInstall(CcacheOptions.LocateMode downloadMissingPackage = CcacheOptions.LocateMode.Prompt)
        {
            if (TryLocate(out var p))
                return p;

            if (downloadMissingPackage == CcacheOptions.LocateMode.FindExisting)
                return null;
            if (downloadMissingPackage == CcacheOptions.LocateMode.ThrowIfMissing)
                throw new Exception($"Could not locate {DisplayName}");
            if (downloadMissingPackage == CcacheOptions.LocateMode.Browse)
                return BrowseForLocation();

            if (AppHost.ActionRunner.IsInteractive && downloadMissingPackage != CcacheOptions.LocateMode.DownloadAutomatically && downloadMissingPackage != CcacheOptions.LocateMode.Install)
            {
                var dlg = new AdvancedMessageBox(AppHost.GUIService, $"VisualGDB could not locate {DisplayName} on this computer. Please select its location manually,\nor click 'Download' to download and install it under %LOCALAPPDATA% automatically.",
                    "VisualGDB",
                    CommonMessageBoxImageType.Warning, null, new[] { new AdvancedMessageBox.ButtonDescription { IsDefault = true, Name = $"Download {DisplayName} Automatically", Result = true, },
                            new AdvancedMessageBox.ButtonDescription{ IsDefault = false, Name = "Locate Manually", Result = false},
                            new AdvancedMessageBox.ButtonDescription { IsCancel = true, Name = "Cancel",Result = null }});
                AppHost.GUIService.ShowModalWindowSync(dlg);
                // The buttons return true for download, false for browse and null for Cancel,
                // which cancels the operation.
                if (dlg.PressedButtonResult is bool useAuto)
                {
                    if (!useAuto)
                        return BrowseForLocation();
                }
                else
                {
                    throw new OperationCanceledException();
                }
            }
            return Install();
        }

        /// <summary>
        /// These tools have a single folder, so the version is ignored.
        /// </summary>
        public string GetInstallDirectory(string version) => InstallDirectory;

        /// <summary>
        /// Yields at most one entry: the install folder, if present and in use. The version comes
        /// from its package.xml, or is "unknown" when that file is missing or unreadable.
        /// </summary>
        public IEnumerable<KeyValuePair<string, InstalledAuxiliaryPackageSummary>> GetInstalledPackages()
        {
            var dir = InstallDirectory;
            if (Directory.Exists(dir) && IsInstalled)
            {
                InstalledAuxiliaryPackageSummary info = null;
                try
                {
                    var fileName = Path.Combine(dir, "package.xml");
                    if (File.Exists(fileName))
                        info = XmlTools.LoadObject<InstalledAuxiliaryPackageSummary>(fileName, new Type[0]);
                }
                catch
                {
                }

                if (info == null)
                    info = new InstalledAuxiliaryPackageSummary { PackageID = PackageType.ToString(), PackageDescription = PackageType.ToString(), PackageVersion = "unknown" };
                yield return new KeyValuePair<string, InstalledAuxiliaryPackageSummary>(dir, info);
            }
        }
    }

    public static class AuxiliaryPackages
    {
        /// <summary>
        /// Builds a new dictionary on each access, keyed by each package's own PackageType.
        /// </summary>
        public static Dictionary<AuxiliaryPackageType, IAuxiliaryPackage> PackagesByType =>
            DataExtensions.ToOverridingDictionary<AuxiliaryPackageType, IAuxiliaryPackage>(new IAuxiliaryPackage[] { CMake, XMing2, CCache, CustomPackage, Arduino, GPerf, Pico, QemuPackage.Package }, t => t.PackageType, null);

        /// <summary>
        /// The executable lies one folder down, so the stored CMake path is converted by climbing
        /// two levels.
        /// </summary>
        public static readonly AuxiliaryPackage CMake = new AuxiliaryPackage(AuxiliaryPackageType.cmake, "CMake", @"bin\cmake.exe",
            () => AppHost.ActionRunner.Settings.Common.Tools.CMakeLocation,
            v => AppHost.ActionRunner.Settings.Common.Tools.CMakeLocation = v);

        public static readonly AuxiliaryPackage XMing2 = new AuxiliaryPackage(AuxiliaryPackageType.XMing, "XMing", "xming.exe",
            () => AppHost.ActionRunner.Settings.Common.Tools.XMingLocation,
            v => AppHost.ActionRunner.Settings.Common.Tools.XMingLocation = v);

        public static readonly AuxiliaryPackage CCache = new AuxiliaryPackage(AuxiliaryPackageType.ccache, "CCache", "ccache.exe",
            () => AppHost.ActionRunner.Settings.Common.Tools.CCacheLocation,
            v => AppHost.ActionRunner.Settings.Common.Tools.CCacheLocation = v);

        public static readonly CustomAuxiliaryPackage CustomPackage = new CustomAuxiliaryPackage();

        public static readonly AuxiliaryPackage Arduino = new AuxiliaryPackage(AuxiliaryPackageType.ArduinoTools, "Arduino", "arduino-builder.exe")
        {
            DisplayName = "Arduino tools"
        };

        public static readonly AuxiliaryPackage GPerf = new AuxiliaryPackage(AuxiliaryPackageType.gperf, "gperf", "gperf.exe");

        public static readonly AuxiliaryPackage Pico = new AuxiliaryPackage(AuxiliaryPackageType.PicoTools, "PicoTools", "elf2uf2.exe")
        {
            DisplayName = "Pico SDK Tools"
        };

        /// <summary>
        /// Its setting holds a folder and its marker file sits at the top of that folder, so only
        /// the file name is added or removed.
        /// </summary>
        public static readonly AuxiliaryPackage KgdBoe = new AuxiliaryPackage(AuxiliaryPackageType.KGDBoE, "kgdboe", "Makefile", preferredPathType: PathMode.Directory);
    }

    /// <summary>
    /// Answers long-path events for one extraction: the first event asks the user, and choosing
    /// Ignore skips that file and every later one without asking again.
    /// </summary>
    private class LongPathWarning
    {
        private bool m_IgnoreAll;

        public void HandlePathTooLong(object sender, FileExtractEventArgs e)
        {
            if (m_IgnoreAll)
            {
                e.Skip = true;
                return;
            }

            object result = AppHost.Invoke<object>(() => ShowPathWarningDialog(e));
            // Closing the dialog without a button (null) is treated like Abort and cancels the
            // extraction.
            if (result == null)
                throw new OperationCanceledException();
            if ((CommonDialogResult)result == CommonDialogResult.Abort)
                throw new OperationCanceledException();

            m_IgnoreAll = true;
            e.Skip = true;
        }

        private static object ShowPathWarningDialog(FileExtractEventArgs args)
        {
            var dlg = new AdvancedMessageBox(AppHost.GUIService, "The '" + args.Path + "' path is too long.\nPlease try relocating your BSP directory by setting HKEY_CURRENT_USER\\Software\\Dravidor\\VisualGDB\\BSPEngine\\BaseDirectory.",
                "VisualGDB", CommonMessageBoxImageType.Error, null,
                new AdvancedMessageBox.ButtonDescription[] { CommonDialogResult.Abort, CommonDialogResult.Ignore });
            AppHost.GUIService.ShowModalWindowSync(dlg);
            return dlg.PressedButtonResult;
        }
    }

    /// <summary>
    /// One download-and-install request for InstallPackages; Replace asks before an existing
    /// TargetDirectory is overwritten, and NestingDepth strips that many leading folders.
    /// </summary>
    public class PackageInstallJob
    {
        public URLWithParameters[] Urls;
        public string Description;
        public string TargetDirectory;
        public int NestingDepth;
        public bool Replace;
        public ExtractionMode Format;
        public string Hash;
        public long Size;
        public DownloadablePackageCatalog.PackageSummary Summary;
        public SharedPackageID? SharedId;
        public string PackageId;

        public PackageInstallJob()
        {
        }

        public PackageInstallJob(DownloadablePackageCatalog.PackageSummary catalogDescriptor)
        {
            Summary = catalogDescriptor;
        }
    }

    /// <summary>
    /// Thrown once after a batch; SucceededCount lets callers tell a partial success from a total
    /// failure, and the message lists each error on its own line.
    /// </summary>
    public class PackageInstallationException : Exception
    {
        public readonly int SucceededCount;

        public PackageInstallationException(int succeededCount, List<Exception> errors)
            : base("Some packages could not be installed:\r\n\t" + string.Join("\r\n\t", errors.Select(e => e.Message).ToArray()) + "\r\nPlease check the error log for more details.")
        {
            SucceededCount = succeededCount;
        }
    }

    /// <summary>
    /// Chooses final folders from the package's own descriptor: a loaded BSP, or the ID or folder
    /// name in EDP.xml, EFP.xml or TestFramework.xml, each under its base folder in the framework
    /// catalog.
    /// </summary>
    private class KindPackageLocator : IPackageLocator
    {
        private readonly PackageKind m_Kind;

        public KindPackageLocator(PackageKind kind)
        {
            m_Kind = kind;
        }

        /// <summary>
        /// Reads the descriptor inside the staging folder; a missing or unreadable descriptor for
        /// the kind throws, as does the AuxiliaryTool kind.
        /// </summary>
        public string GetInstallPath(string extractedDirectory)
        {
            if (m_Kind == PackageKind.Bsp)
            {
                LoadedBSP bsp = LoadedBSP.Load(new BSPSummary(extractedDirectory), null, default(LoadedBSP.BSPSource));
                if (bsp == null)
                    throw new Exception("Invalid board support package");
                return AppHost.FrameworkCatalog.GetInstallPath(bsp, false);
            }

            if (m_Kind == PackageKind.EmbeddedDebug)
            {
                EmbeddedDebugPackage edp = XmlTools.LoadObject<EmbeddedDebugPackage>(Path.Combine(extractedDirectory, "EDP.xml"), PropertyEntry.EntryTypes);
                if (edp == null)
                    throw new Exception("Invalid debug package");
                return string.Format("{0}\\EmbeddedDebugPackages\\{1}", AppHost.FrameworkCatalog.SdkBaseDirectory, edp.PackageID);
            }

            if (m_Kind == PackageKind.EmbeddedFramework)
            {
                EmbeddedFrameworkPackage efp = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(extractedDirectory, "EFP.xml"), PropertyEntry.EntryTypes);
                if (efp == null)
                    throw new Exception("Invalid framework package");
                return string.Format("{0}\\{1}", AppHost.FrameworkCatalog.Directories.EFPBase, efp.DirectoryName);
            }

            if (m_Kind == PackageKind.TestFramework)
            {
                TestFrameworkDefinition framework = XmlTools.LoadObject<TestFrameworkDefinition>(Path.Combine(extractedDirectory, "TestFramework.xml"), PropertyEntry.EntryTypes);
                if (framework == null)
                    throw new Exception("Invalid test framework package");
                return string.Format("{0}\\{1}", AppHost.TestFrameworksDirectory, framework.ID);
            }

            throw new ArgumentException("Invalid package type");
        }

        /// <summary>
        /// Gives folders for packages whose type is read from their summary; auxiliary tools use
        /// the folder their registered package gives for the version, and other types throw.
        /// </summary>
        public string GetAdvancedInstallPath(AdvancedPackageSummary summary)
        {
            if (summary.Type == AdvancedPackageType.BSP)
                return AppHost.FrameworkCatalog.GetAdvancedPackagePath(summary, false);
            if (summary.Type == AdvancedPackageType.EDP)
                return string.Format("{0}\\EmbeddedDebugPackages\\{1}", AppHost.FrameworkCatalog.SdkBaseDirectory, summary.ID);
            if (summary.Type == AdvancedPackageType.EFP)
                return string.Format("{0}\\{1}", AppHost.FrameworkCatalog.Directories.EFPBase, summary.InstallationSubfolder);
            if (summary.Type == AdvancedPackageType.TestFramework)
                return string.Format("{0}\\{1}", AppHost.TestFrameworksDirectory, summary.ID);
            if (summary.Type == AdvancedPackageType.Auxiliary)
                return GetAuxiliaryInstallDirectory(summary.ID, summary.Version);
            throw new ArgumentException("Invalid package type");
        }
    }

    /// <summary>
    /// Signals that an update installer was started, so callers can stop their work instead of
    /// treating this as an error.
    /// </summary>
    public class BackgroundUpdateStartedException : Exception
    {
        public BackgroundUpdateStartedException() : base("Background product update has started")
        {
        }
    }
}
