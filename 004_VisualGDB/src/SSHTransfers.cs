/*
 * Copies directory trees between a local folder and an SSH host, or between two SSH hosts, and
 * separately encrypts saved passwords with an RSA key container. RemoteCopier can stream a tar
 * archive through a remote command channel, which is the default when UseTarTransfer is set.
 * Otherwise it walks directories and copies file by file, using per-file streams and remote ls and
 * mkdir commands. Download and Upload can first size the tree so that Progress events carry
 * totals; those totals and a running byte offset are instance fields shared with the tar
 * callbacks, so they reflect the most recent transfer. Remote output is captured in an
 * OutputBuffer and replayed line by line through Log after each channel closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MeldeTia;

/// <summary>
/// Stores passwords as RSA ciphertext from a named key container and turns them back into strings;
/// a null input gives a null result in both directions.
/// </summary>
public class PasswordProtector
{
    /// <summary>
    /// Encrypts the UTF-8 bytes of the password with a 2048-bit key, passing false for OAEP so
    /// PKCS#1 v1.5 padding is used. With that padding a 2048-bit key holds at most 245 bytes of
    /// plaintext, so the 200-byte cap keeps every accepted password inside it, and each result is
    /// 256 bytes long.
    /// </summary>
    public static byte[] EncryptPassword(string plainTextPassword, string keyContainerName)
    {
        if (plainTextPassword == null)
            return null;
        byte[] passwordBytes = Encoding.UTF8.GetBytes(plainTextPassword);
        // The cap counts UTF-8 bytes, not characters, so a password of 100 three-byte characters
        // (300 bytes) is rejected.
        if (passwordBytes.Length > 200)
            throw new Exception("Maximum saved password length is 200 bytes");
        RSACryptoServiceProvider rsaProvider = RsaKeyContainer.Open(keyContainerName, 2048, true);
        if (rsaProvider == null)
            throw new Exception("RSA key container is damaged or unreadable.");

        return rsaProvider.Encrypt(passwordBytes, false);
    }

    /// <summary>
    /// Reverses EncryptPassword; it must open the same container name, because only that key pair
    /// can undo the padding, and it likewise passes false so PKCS#1 v1.5 is expected.
    /// </summary>
    public static string DecryptPassword(byte[] encryptedPassword, string keyContainerName)
    {
        if (encryptedPassword == null)
            return null;
        RSACryptoServiceProvider rsaProvider = RsaKeyContainer.Open(keyContainerName, 2048, true);
        return Encoding.UTF8.GetString(rsaProvider.Decrypt(encryptedPassword, false));
    }

    /// <summary>
    /// Compares two arrays byte by byte, returning false at the first length or content difference;
    /// both arguments must be non-null, since their Length is read without a check.
    /// </summary>
    public static bool BytesEqual(byte[] first, byte[] second)
    {
        if (first.Length != second.Length)
            return false;
        for (int i = 0; i < second.Length; i++)
            if (first[i] != second[i])
                return false;
        return true;
    }
}

public partial class RemoteCopier
{
    /// <summary>
    /// tempDirectory is the remote folder where DownloadWithTar writes its list of failed files
    /// before retrying them.
    /// </summary>
    public RemoteCopier(SshConnectionInfo session, string tempDirectory = "/tmp")
    {
        m_Session= session;
        m_TempDirectory = tempDirectory;
    }

    SshConnectionInfo m_Session;
    /// <summary>
    /// One 1 MiB transfer buffer per instance, allocated on first use by TransferStream and reused
    /// by every later file.
    /// </summary>
    byte[] m_TransferData;
    string m_TempDirectory;

    public delegate bool FileFilter(string path);

    public event ProgressHandler Progress;

    /// <summary>
    /// Passed to the tar create command on the first download pass only, adding the h flag so
    /// symbolic links are archived as their targets.
    /// </summary>
    public bool FollowLinks;
    /// <summary>
    /// When set and it returns a non-null channel, DoExec and UploadWithTar use its result instead
    /// of opening a channel on m_Session.
    /// </summary>
    public Func<string, ShellChannel> SessionFactory;

    /// <summary>
    /// RetryFailures gives failed tar extractions a second pass, UseTarTransfer picks the tar path
    /// over per-file copying, and ScanSizes enables the sizing pass whose totals appear in Progress
    /// events.
    /// </summary>
    public bool RetryFailures = true, UseTarTransfer = true, ScanSizes = true;

    /// <summary>
    /// Totals reported in Progress events; Download fills them from the remote listing and Upload
    /// from the local tree, and both reset them to zero when sizing is off or fails.
    /// </summary>
    int m_TotalRemoteFileCount;
    long m_TotalRemoteSizeBytes;

    public event PairHandler<object, string> Log;

    /// <summary>
    /// staticFilter holds glob patterns. On the per-file path they become regexes that drop
    /// matching names, and on the tar path they go to tar as --exclude arguments. The statistics
    /// file is written as XML holding the total bytes and file count.
    /// </summary>
    public void Download(string remoteDirectory, string localDirectory, string statisticsFile = null, string[] staticFilter = null, bool bAppendSkippedCallback = false)
    {
        Directory.CreateDirectory(localDirectory);

        // The first event has no file and zero totals so listeners can show that a listing is
        // under way before any totals exist.
        if (Progress != null)
            Progress(new ProgressInfo(ProgressKind.Listing, null, 0, 0, 0, 0));

        System.Text.RegularExpressions.Regex[] regexes = null;
        if (staticFilter != null)
        {
            regexes = new System.Text.RegularExpressions.Regex[staticFilter.Length];
            for (int i= 0; i < staticFilter.Length; i++)
                regexes[i]= GlobPatterns.ToGlobRegex(staticFilter[i], false, false);
        }


        // ScanRemoteSizes as shown returns true, so the totals are zeroed here when ScanSizes is
        // off, and Progress then reports zero for both totals.
        if (!ScanSizes || !ScanRemoteSizes(remoteDirectory, out m_TotalRemoteFileCount, out m_TotalRemoteSizeBytes, regexes))
        {
            m_TotalRemoteFileCount = 0;
            m_TotalRemoteSizeBytes = 0;
        }

        // The tar path always passes "*" as the file filter, so the remote shell chooses which
        // top-level names are archived.
        if (UseTarTransfer)
            DownloadWithTar(remoteDirectory, localDirectory, statisticsFile, staticFilter, bAppendSkippedCallback, "*");
        else
        {
            long totalSizeBytes = 0;
            int fileCount = 0;
            RecursiveDownload(remoteDirectory, localDirectory, ref fileCount, ref totalSizeBytes, regexes);

            if (!string.IsNullOrEmpty(statisticsFile))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DirectoryStatistics));
                using (FileStream fs = File.Create(statisticsFile))
                    serializer.Serialize(fs, new DirectoryStatistics {TotalBytes = totalSizeBytes, TotalFiles = fileCount});
            }
        }
    }

    /// <summary>
    /// Streams the output of a remote tar create command straight into a TarExtractor. Extraction
    /// failures are collected and, when RetryFailures is on, fetched again once by listing them in
    /// a remote temp file that is fed to tar -T. Totals from both passes go to one
    /// DirectoryStatistics object, which exists only when a statistics file was named.
    /// </summary>
    public void DownloadWithTar(string remoteDirectory, string localDirectory, string statisticsFile, string[] staticFilter, bool bAppendSkippedCallback = false, string filter = "*")
    {
        OutputBuffer output = new OutputBuffer();
        string command = TarCommands.TarCreateCommand(remoteDirectory, FollowLinks, filter, staticFilter);

        DirectoryStatistics stat = (statisticsFile == null) ? null : new DirectoryStatistics();

        List<string> outFiles;

        using (ShellChannel exec = m_Session.OpenChannel(command, null, ChannelOptions.Normal))
        {
            Directory.CreateDirectory(localDirectory);
            // Output arriving through DataReceived is gathered in the buffer and sent to Log by
            // SendOutputToGUI once extraction is done.
            exec.DataReceived += output.Write;
            exec.ReadStdErr = true;
            exec.y.ReadFully = true;
            // CollectFailures makes ResolveLinks report, through outFiles, the names that could
            // not be extracted; that list drives the retry pass below.
            ExtractionContext context = new ExtractionContext(localDirectory, null, null, null) { CollectFailures = true };
            TarExtractor tar = new TarExtractor(exec.y, context) { AskBeforeOverwrite = true };
            // Skipping lets the caller decide, for each existing local file, whether it is
            // overwritten on the first pass.
            if (Skipping != null)
                context.Overwriting += Skipping;
            context.LogLine += DevOutput;
            tar.FileProgress = new TarExtractor.FileProgressHandler(DownloadedFileCallback);
            List<IImportItem> items = tar.Extract(false);
            // OnFileExtracted sends a Completed progress event for each file that ResolveLinks
            // reports as extracted.
            context.ResolveLinks(items, out outFiles, remoteDirectory, OnFileExtracted);
            // AddTotals receives stat, which is null when no statistics file was named.
            tar.AddTotals(stat);
            SendOutputToGUI(output);
        }



        if (outFiles != null && outFiles.Count != 0 && RetryFailures)
        {
            // The temp file name combines the current file time, the process id and the machine
            // name, so separate processes and machines writing to the same remote temp directory
            // choose different names.
            string tempFile = m_TempDirectory + "/" +
                              string.Format("ssh{0}-{1}-{2}", DateTime.Now.ToFileTimeUtc(),
                                  Process.GetCurrentProcess().Id, Environment.MachineName);
            // The body runs a single time; the break only ends it early once the retry pass
            // reports no remaining failures.
            for (int i = 0; i < 1; i++)
            {
                using (MemoryStream resendStream = new MemoryStream())
                {
                    using (StreamWriter wr = new StreamWriter(resendStream))
                    {
                        // The list is read by tar on the remote side, so lines end with a bare LF
                        // and hold one path each.
                        wr.NewLine = "\n";
                        foreach (string file in outFiles)
                            wr.WriteLine(file);
                        wr.Flush();
                        // GetBuffer can return an array longer than the data, so only the first
                        // Length bytes are sent.
                        using (DestinationStream fd = m_Session.CreateFileTransferStream(tempFile, resendStream.Length, default(DateTime), null))
                            fd.Write(resendStream.GetBuffer(), 0, (int) resendStream.Length);
                    }
                }


                // The retry command always follows links and reads its file names from the
                // uploaded list instead of expanding a wildcard.
                command = TarCommands.TarListFilesCommand(remoteDirectory, true, tempFile, staticFilter);

                using (ShellChannel exec = m_Session.OpenChannel(command, null, ChannelOptions.Normal))
                {
                    exec.DataReceived += output.Write;
                    exec.ReadStdErr = true;
                    exec.y.ReadFully = true;
                    ExtractionContext retryContext = new ExtractionContext(localDirectory, null, null, null) { CollectFailures = true };
                    // On the retry pass, overwrite prompting depends on bAppendSkippedCallback,
                    // and no Skipping handler is attached to this context; progress goes to
                    // RetriedFileCallback, which continues the byte count from the first pass.
                    TarExtractor tar = new TarExtractor(exec.y, retryContext) { AskBeforeOverwrite = bAppendSkippedCallback, FileProgress = new TarExtractor.FileProgressHandler(RetriedFileCallback) };
                    List<IImportItem> additionalItems = tar.Extract(false);
                    retryContext.ResolveLinks(additionalItems, out outFiles, remoteDirectory, OnRetriedFileExtracted);
                    tar.AddTotals(stat);
                    SendOutputToGUI(output);
                }
                if (outFiles.Count == 0)
                    break;
            }

            // Removes the remote list file after the retry pass, using the same double-quote
            // escaping as the other commands.
            m_Session.RunCommand(string.Format("rm \"{0}\"", EscapeShellArgument(tempFile)), false, null);
        }


        if (!string.IsNullOrEmpty(statisticsFile) && stat != null)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DirectoryStatistics));
            using (FileStream fs = File.Create(statisticsFile))
                serializer.Serialize(fs, stat);
        }
    }

    /// <summary>
    /// Non-tar download. It lists a remote directory with ls, where -A omits . and .., -L follows
    /// links and -F appends type marks. Files are copied first and then each subdirectory is
    /// visited recursively, all sharing the same running file and byte counters.
    /// </summary>
    void RecursiveDownload(string remoteDirectory, string localDirectory, ref int fileCount, ref long totalBytes, Regex[] filter)
    {
        List<string> files = new List<string>();
        List<string> dirs = new List<string>();

        // A null result is taken to mean that the listing failed; the directory is then logged and
        // skipped, and the rest of the walk goes on.
        List<string> lines = m_Session.RunCommand("ls -1ALF \"" + EscapeShellArgument(remoteDirectory) + "\"", true, null);
        if (lines == null)
        {
            if (Log != null)
                Log(this, "Cannot list contents of " + remoteDirectory);
            return;
        }
        
        foreach (string line in lines)
            if (!string.IsNullOrEmpty(line))
            {
                // With -F, a trailing / marks a directory and * an executable, so both marks are
                // removed. Names ending in @, =, >, | (links, sockets, doors, pipes) are left out,
                // and names without a mark are plain files.
                if (line[line.Length - 1] == '/')
                    dirs.Add(line.Substring(0, line.Length - 1));
                else if (line[line.Length - 1] == '*')
                    files.Add(line.Substring(0, line.Length - 1));
                else if ("@/=>|".IndexOf(line[line.Length - 1]) == -1)
                    files.Add(line);
            }

        Directory.CreateDirectory(localDirectory);
        
        foreach (string file in files)
        {
            string localFilePath = Path.Combine(localDirectory, file);

            // Filtering uses the bare name; for example, a filter made from *.o would skip main.o
            // in every subdirectory.
            if (IsFilteredOut(file, filter))
                continue;
            try
            {
                // A listed name such as .. or one with path separators could resolve outside the
                // target, so such files are logged and skipped.
                if (!IsInsideDirectory(localDirectory, localFilePath))
                {
                    if (Log != null)
                        Log(this, "Cannot retrieve contents of " + localFilePath + ": path is outside " + localDirectory);
                    continue;
                }
                // Errors on a single file are logged and the loop goes on to the next file, but a
                // cancellation is rethrown so that it stops the whole download.
                DownloadFile(remoteDirectory + "/" + file, ref fileCount, ref totalBytes, localFilePath);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (Log != null)
                    Log(this, "Cannot retrieve contents of " + localFilePath + ": " + ex.Message);
            }
        }

        foreach (string subDir in dirs)
        {
            // Subdirectory paths are joined with a backslash instead of Path.Combine, and are
            // checked against the base before the recursion.
            string localSubDir = localDirectory + "\\" + subDir;
            if (!IsInsideDirectory(localDirectory, localSubDir))
            {
                if (Log != null)
                    Log(this, "Cannot retrieve contents of " + localSubDir + ": path is outside " + localDirectory);
                continue;
            }
            RecursiveDownload(remoteDirectory + "/" + subDir, localSubDir, ref fileCount, ref totalBytes, filter);
        }
    }

    /// <summary>
    /// Tells whether path resolves to a location under baseDirectory, ignoring case. The base
    /// always ends with a separator, so on Windows C:\out matches C:\out\a.txt but not
    /// C:\outside\a.txt. Any exception from path resolution counts as outside.
    /// </summary>
    private static bool IsInsideDirectory(string baseDirectory, string path)
    {
        try
        {
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Raised before overwriting an existing file; a handler sets the bool to true to keep that
    /// file and skip the transfer.
    /// </summary>
    public event ArchiveTools.OverwriteHandler Skipping;

    /// <summary>
    /// Copies one remote file over an SFTP stream into localFile, replacing any existing file
    /// unless the Skipping handler asks to keep it.
    /// </summary>
    public void DownloadFile(string remoteFile, ref int fileCount, ref long totalBytes, string localFile)
    {
        if (Skipping != null && File.Exists(localFile))
        {
            bool bSkip = false;
            Skipping(localFile, ref bSkip);
            if (bSkip)
                return;
        }

        using (var ifd = m_Session.OpenSFTPStream(remoteFile))
        using (FileStream localStream = File.Create(localFile))
        {
            ifd.ReadFully = true;
            TransferStream(ifd, localStream, ref fileCount, ref totalBytes, localFile);            
        }
    }

    /// <summary>
    /// Copies remoteSize bytes in pieces no larger than the 1 MiB buffer, raising Progress after
    /// each piece. For a 2.5 MiB file the pieces are 1 MiB, 1 MiB and 0.5 MiB. A read of zero bytes
    /// ends the copy early, and the file is counted whether or not all bytes arrived.
    /// </summary>
    void TransferStream(Stream remoteStream, Stream localStream, ref int fileCount, ref long totalBytes, string fileName, long remoteSize = -1)
    {
        if (m_TransferData == null)
            m_TransferData = new byte[1048576];

        byte[] buffer = m_TransferData;
        long thisFileSize = 0;

        // A negative remoteSize means the source stream's own Length is used; RecursiveUpload2
        // passes the size explicitly.
        if (remoteSize < 0)
            remoteSize = remoteStream.Length;
            
        while (thisFileSize < remoteSize)
        {
            long thisIterationSize = Math.Min(buffer.Length, remoteSize - thisFileSize);

            int bytesRead = remoteStream.Read(buffer, 0, (int) thisIterationSize);
            if (bytesRead <= 0)
                break;
            localStream.Write(buffer, 0, bytesRead);
            thisFileSize += bytesRead;
            totalBytes += bytesRead;

            if (Progress != null)
                Progress(new ProgressInfo(ProgressKind.Transferring, fileName, fileCount, m_TotalRemoteFileCount, totalBytes, m_TotalRemoteSizeBytes));
        }
        fileCount++;
    }

    /// <summary>
    /// Progress handler for the first tar pass. For unfinished files it stores the largest data
    /// offset plus bytes written seen so far, so that a later retry pass can keep counting bytes
    /// from that point.
    /// </summary>
    void DownloadedFileCallback(bool bCompleted, string fileName, long fileSize, long dataOffset, int fileCount, long bytesWritten)
    {
        if (!bCompleted)
            m_TotalFilesSoFar = Math.Max(m_TotalFilesSoFar, dataOffset + bytesWritten);

        if (Progress != null)
            Progress(new ProgressInfo(bCompleted? ProgressKind.Completed: ProgressKind.Transferring, 
                fileName, fileCount, m_TotalRemoteFileCount, dataOffset + bytesWritten, m_TotalRemoteSizeBytes));
    }

    /// <summary>
    /// Retry-pass progress is reported as Finished, with the byte position continued from
    /// m_TotalFilesSoFar and zero file and size totals.
    /// </summary>
    void RetriedFileCallback(bool bCompleted, string fileName, long fileSize, long dataOffset, int fileCount, long bytesWritten)
    {
        if (Progress != null)
            Progress(new ProgressInfo(ProgressKind.Finished, fileName, 0, 0, 
                m_TotalFilesSoFar + dataOffset + bytesWritten, 0));
    }

    /// <summary>
    /// Sizes a remote tree by parsing the output of ls -laRFH (all entries, recursive, type marks,
    /// links on the command line followed). Each line that is not a heading and not a summary adds
    /// the size column to the total, and entries that have no type mark add one to the file count.
    /// </summary>
    public bool ScanRemoteSizes(string remoteDirectory, out int totalFileCount, out long totalSizeBytes, Regex[] filter = null)
    {
        OutputBuffer output = new OutputBuffer();
        string currentDirectory = remoteDirectory;

        string dirCommand = "ls -laRFH \"" + EscapeShellArgument(remoteDirectory) + "\"";

        totalFileCount = 0;
        totalSizeBytes = 0;

        // recLsRegex takes the fifth whitespace-separated field, which is the size when both owner
        // and group columns are present; plainLsRegex takes the fourth field, for listings that
        // leave out one of those columns.
        Regex recLsRegex = new Regex(@"^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
        Regex plainLsRegex = new Regex(@"^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
        // Matches the summary line that ls prints per directory, such as "total 48", which is
        // skipped.
        Regex timeRegex = new Regex(@"^[a-zA-Z]+ [0-9]+$");

        using (ShellChannel exec = m_Session.OpenChannel(dirCommand, null, ChannelOptions.Normal))
        {
            exec.DataReceived += output.Write;
            exec.ReadStdErr = true;
            using (StreamReader rd = new StreamReader(exec.y))
                while (!rd.EndOfStream)
                {
                    string line = rd.ReadLine();
                    if (line == null)
                        break;
                    if (timeRegex.IsMatch(line) || line.Length == 0)
                        continue;
                    // Recursive ls starts each directory's section with its path followed by a
                    // colon; that path becomes the current directory and is reported as a Listing
                    // event.
                    if (line[line.Length - 1] == ':')
                    {
                        currentDirectory = line.Substring(0, line.Length - 1);
                        if (Progress != null)
                            Progress(new ProgressInfo(ProgressKind.Listing, currentDirectory, totalFileCount, 0, totalSizeBytes, 0));
                        continue;
                    }

                    // The name is taken as the text after the first space that follows the first
                    // colon, which is normally the one in the HH:MM time column. When no such
                    // space is found the whole line is used and the line is logged.
                    int colIndex = line.IndexOf(':');
                    colIndex = line.IndexOf(' ', colIndex + 1);
                    if (colIndex == -1 && Log != null)
                        Log(this, "Cannot parse 'ls' output: " + line);

                    string fileName = line.Substring(colIndex + 1);
                    // For a symbolic link shown as "name -> target" only the part before the arrow
                    // is kept.
                    colIndex = fileName.IndexOf("->");
                    if (colIndex != -1)
                    {
                        fileName = fileName.Substring(0, colIndex).Trim();
                    }
                    else
                        fileName = fileName.Trim();

                    if (fileName.Length == 0)
                        continue;

                    char lastChar = fileName[fileName.Length - 1];
                    // Entries ending in /, =, >, @ or | have the mark removed and are not counted
                    // as files, but their size column is still added to totalSizeBytes.
                    bool isFile = !(lastChar == '/' || lastChar == '=' || lastChar == '>' || lastChar == '@' || lastChar == '|');
                    if (!isFile)
                        fileName = fileName.Substring(0, fileName.Length - 1);

                    if (fileName == "." || fileName == "..")
                        continue;
                    if (IsFilteredOut(fileName, filter))
                        continue;
                    
                    Match lsMatch = recLsRegex.Match(line);
                    if (!lsMatch.Success)
                        lsMatch = plainLsRegex.Match(line);

                    long fileSize = 0;
                    // If neither regex matches, or the field does not parse as a number, the size
                    // stays zero and the line is logged.
                    if (!lsMatch.Success || !long.TryParse(lsMatch.Groups[1].ToString(), out fileSize))
                        if (Log != null)
                            Log(this, "Cannot determine file size from 'ls' output: " + line);
                    
                    totalSizeBytes += fileSize;
                    if (isFile)
                        totalFileCount++;
                }
        }

        SendOutputToGUI(output);
        return true;
    }

    /// <summary>
    /// Returns true when any of the given regexes matches the name; a null filter never excludes
    /// anything.
    /// </summary>
    private static bool IsFilteredOut(string fileName, Regex[] filter)
    {
        if (filter != null)
            foreach (Regex regex in filter)
                if (regex.IsMatch(fileName))
                    return true;
        return false;
    }

    /// <summary>
    /// Replays the captured channel output to Log one line at a time. The buffer is cleared even
    /// when no Log handler is attached, so output from the next channel is not shown twice.
    /// </summary>
    private void SendOutputToGUI(OutputBuffer output)
    {
        if (Log != null)
        {
            using (MemoryStream ms = output.ToStream())
            {
                if (ms != null)
                {
                    using (StreamReader rd = new StreamReader(ms))
                        while (!rd.EndOfStream)
                        {
                            string str = rd.ReadLine();
                            if (str == null) break;
                            Log(this, str);
                        }                    
                }
            }
        }
        output.Clear();
    }

    /// <summary>
    /// Counts files and bytes in a local tree. It returns false if any directory cannot be listed,
    /// and the counts are then only partial. The filter decides which files are counted, while
    /// every subdirectory is still visited.
    /// </summary>
    public bool CountFiles(string localDirectory, out int totalFileCount, out long totalSizeBytes, FileFilter filter= null)
    {
        totalFileCount = 0;
        totalSizeBytes = 0;
        return RecursiveGetSingleDirectory(localDirectory, ref totalFileCount, ref totalSizeBytes, filter);
    }

    private bool RecursiveGetSingleDirectory(string directory, ref int fileCount, ref long totalBytes, FileFilter filter)
    {
        if (Progress != null)
            Progress(new ProgressInfo(ProgressKind.Listing, directory, fileCount, 0, totalBytes, 0));

        List<string> subDirList = new List<string>();

        try
        {
            // Entries for . and .. are skipped so that the walk does not loop back on itself.
            foreach (FileEntry entry in LocalDirectoryLister.Instance.GetEntries(PathUtilities.FromDirectory(directory), false))
            {
                if (entry.IsDotEntry)
                    continue;

                if (entry.IsDirectory)
                    subDirList.Add(entry.Name);
                else if (filter == null || filter(Path.Combine(directory, entry.Name)))
                {
                    fileCount++;
                    totalBytes += entry.Size;
                }
            }
        }
        catch (Exception)
        {
            // One unreadable directory stops the whole count: this false is passed up through
            // every level of the recursion.
            return false;
        }

        foreach (string subDir in subDirList)
            if (!RecursiveGetSingleDirectory(Path.Combine(directory, subDir), ref fileCount, ref totalBytes, filter))
                return false;

        return true;
    }

    /// <summary>
    /// Runs a command, reads its output through to the end, and then returns the channel's
    /// Available value before sending EOF. The channel is created by SessionFactory when it
    /// supplies one, otherwise on m_Session with ChannelOptions.Merge.
    /// </summary>
    private int DoExec(string command)
    {
        using (ShellChannel exec = SessionFactory?.Invoke(command) ??
                                   m_Session.OpenChannel(command, null, ChannelOptions.Merge))
        {
            using (var rd = new StreamReader(exec.y))
                while (rd.ReadLine() != null)
                {
                }

            int result = exec.Available;
            exec.SendEof();
            return result;
        }
    }
    
    /// <summary>
    /// The sizing pass counts the whole local tree without the filter, so files that the filter
    /// later skips still appear in the totals.
    /// </summary>
    public void Upload(string localDirectory, string remoteDirectory, FileFilter filter=null, string[] staticFilter= null)
    {
        if (Progress != null)
            Progress(new ProgressInfo(ProgressKind.Listing, null, 0, 0, 0, 0));

        if (!ScanSizes || !CountFiles(localDirectory, out m_TotalRemoteFileCount, out m_TotalRemoteSizeBytes, null))
        {
            m_TotalRemoteFileCount = 0;
            m_TotalRemoteSizeBytes = 0;
        }

        // mkdir -p creates the target and any missing parents and does not fail if they already
        // exist, so both upload paths start from an existing directory.
        DoExec(string.Format("mkdir -p \"{0}\"", EscapeShellArgument(remoteDirectory)));

        if (UseTarTransfer)
            UploadWithTar(remoteDirectory, localDirectory, filter, staticFilter);
        else
        {
            long totalSizeBytes = 0;
            int fileCount = 0;            
            RecursiveUpload(remoteDirectory, localDirectory, ref fileCount, ref totalSizeBytes, filter);
        }
    }

    /// <summary>
    /// Non-tar upload. It creates each remote directory, uploads the files that pass the filter,
    /// and then recurses into subdirectories. A local directory that cannot be listed is skipped
    /// without a message, and a failing file is logged while the rest continue.
    /// </summary>
    void RecursiveUpload(string remoteDirectory, string localDirectory, ref int fileCount, ref long totalBytes, FileFilter filter)
    {
        FileEntry[] entries;
        try
        {
            entries = LocalDirectoryLister.Instance.GetEntries(PathUtilities.FromDirectory(localDirectory), false).ToArray();    
        }
        catch
        {
            return;
        }

        m_Session.RunCommand("mkdir \"" + EscapeShellArgument(remoteDirectory) + "\"", true, null);
        List<string> subDirList = new List<string>();
        foreach (FileEntry entry in entries)
        {
            if (entry.IsDotEntry) 
                continue;
            if (entry.IsDirectory)
            {
                subDirList.Add(entry.Name);
                continue;
            }
            string localPath = Path.Combine(localDirectory, entry.Name);
            if (filter == null || filter(localPath))
            {
                try
                {
                    UploadFile(remoteDirectory + "/" + entry.Name, ref fileCount, ref totalBytes, localPath);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                        Log(this, "Cannot upload " + localPath + ": " + ex.Message);
                }
            }
        }

        foreach (string subDir in subDirList)
            RecursiveUpload(remoteDirectory + "/" + subDir, Path.Combine(localDirectory, subDir), ref fileCount, ref totalBytes, filter);
    }

    /// <summary>
    /// Uploads one file through a transfer stream sized from the local file's length. When a
    /// Skipping handler exists, a non-null result from the remote test -f is taken to mean the file
    /// exists, and the handler may then keep it.
    /// </summary>
    public void UploadFile(string remoteFile, ref int fileCount, ref long totalBytes, string localFile)
    {
        // The path is put inside single quotes, where EscapeSingleQuoted makes any embedded
        // apostrophe safe to include.
        if (Skipping != null && m_Session.RunCommand("test -f '" + EscapeSingleQuoted(remoteFile) + "'", true, null) != null)
        {
            bool bSkip = false;
            Skipping(remoteFile, ref bSkip);
            if (bSkip)
                return;
        }

        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        using (FileStream localStream = File.Open(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var ofd = m_Session.CreateFileTransferStream(remoteFile, localStream.Length, default(DateTime), null))
        {
            TransferStream(localStream, ofd, ref fileCount, ref totalBytes, localFile);
        }
    }

    /// <summary>
    /// Builds a tar archive on the fly and writes it to a remote tar -xf - command run in
    /// remoteDirectory. After all entries, 1024 zero bytes are written, which is two zero blocks,
    /// the tar end-of-archive mark, and then EOF is sent so the remote tar finishes.
    /// </summary>
    void UploadWithTar(string remoteDirectory, string localDirectory, FileFilter filter, string[] staticFilter)
    {
        DoExec(string.Format("mkdir -p \"{0}\"", EscapeShellArgument(remoteDirectory)));
        string command = TarCommands.TarExtractCommand(remoteDirectory, false);
        // This all-zero array supplies both the padding after each file's data and the closing
        // end-of-archive blocks.
        byte[] endBlock= new byte[1024];

        OutputBuffer output = new OutputBuffer();
        int fileCount = 0;
        long totalBytes = 0;

        using (ShellChannel exec = SessionFactory?.Invoke(command) ??
                                   m_Session.OpenChannel(command, null, ChannelOptions.Normal))
        {
            exec.DataReceived += output.Write;
            exec.ReadStdErr = true;
            exec.y.ReadFully = true;
            RecursiveUpload2(new TarHeaderBuilder(staticFilter), exec.k1, localDirectory, "", ref fileCount, ref totalBytes, filter, endBlock);
            exec.k1.Write(endBlock, 0, 1024);
            exec.SendEof();
        }
        SendOutputToGUI(output);
    }

    /// <summary>
    /// Writes the archive entries for one local directory, building names relative to the upload
    /// root with forward slashes, for example sub/file.c at depth one. Files come first, each as a
    /// header, its data and padding; then each subdirectory's header is written before recursing,
    /// so the remote tar creates the directory before its contents.
    /// </summary>
    void RecursiveUpload2(TarHeaderBuilder headerBuilder, Stream outStream, string localDirectory, string tarBase, ref int fileCount, ref long totalBytes, FileFilter filter0, 
        byte[] endBlock)
    {
        FileEntry[] entries;
        try
        {
            entries = LocalDirectoryLister.Instance.GetEntries(PathUtilities.FromDirectory(localDirectory), false).ToArray();    
        }
        catch
        {
            return;
        }

        List<DirectoryEntry> lst= new List<DirectoryEntry>();
        
        foreach (FileEntry entry in entries)
        {
            if (entry.IsDotEntry) 
                continue;
            if (entry.IsDirectory)
            {
                lst.Add(new DirectoryEntry {Name= entry.Name, Modified= DateTime.FromFileTime(entry.LastWriteTicks)});
                continue;
            }
            string localPath = Path.Combine(localDirectory, entry.Name);
            // The filter gets the full local path; files it rejects get no header, and directories
            // are never passed to it.
            if (filter0 == null || filter0(localPath))
            {
                try
                {
                    using (FileStream localStream = File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        string remotePath = tarBase;
                        if (remotePath != "")
                            remotePath += "/";
                        remotePath += entry.Name;

                        DateTime dt = DateTime.FromFileTimeUtc(entry.LastWriteTicks);

                        int pst;
                        // The header records the file's length at this moment, and TransferStream
                        // then copies exactly that many bytes, so the header and the data agree
                        // even if the file grows.
                        byte[] blk = headerBuilder.CreateHeader(remotePath, false, localStream.Length, dt, out pst, null);

                        outStream.Write(blk, 0, blk.Length);                        
                        TransferStream(localStream, outStream, ref fileCount, ref totalBytes, localPath, localStream.Length);
                        // The count returned through pst is written as zero bytes taken from
                        // endBlock, so it must not exceed that array's 1024 bytes.
                        outStream.Write(endBlock, 0, pst);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (Log != null)
                        Log(this, "Cannot upload " + localPath + ": " + ex.Message);
                }
            }
        }

        foreach (DirectoryEntry info in lst)
        {            
            string dirPath = tarBase;
            if (dirPath != "")
                dirPath += "/";
            dirPath += info.Name;

            int pst;            
            // A directory entry has no data, so only its fixed 512-byte header is written.
            outStream.Write(headerBuilder.CreateHeader(dirPath, true, 0, info.Modified, out pst, null), 0, 512);

            RecursiveUpload2(headerBuilder, outStream, Path.Combine(localDirectory, info.Name), dirPath, ref fileCount, ref totalBytes, filter0, endBlock);
        }
    }

    /// <summary>
    /// Holds a subdirectory's name and modification time until its files have been written.
    /// </summary>
    private class DirectoryEntry
    {
        public string Name;
        public DateTime Modified;
    }

    /// <summary>
    /// Copies a directory from one host to another by piping the output of tar create on the source
    /// into tar extract on the destination, 1 MiB at a time. It returns the number of archive bytes
    /// piped. Output from both channels goes to messageCallback with a null sender, and a nonzero
    /// Available value on the source channel makes the method throw afterwards.
    /// </summary>
    public static long CopyBetweenConnections(SshConnectionInfo fromSession, string fromRemoteDir, SshConnectionInfo toSession, string toRemoteDir, PairHandler<object, string> messageCallback)
    {
        string fromCommand = TarCommands.TarCreateCommand(fromRemoteDir, false, "*", null);
        string toCommand = TarCommands.TarExtractCommand(toRemoteDir, false);

        long ret = 0;
        toSession.RunCommand(string.Format("mkdir -p \"{0}\"", EscapeShellArgument(toRemoteDir)), false, null);

        OutputBuffer output= new OutputBuffer();
        bool failed = false;

        using (ShellChannel execFrom = fromSession.OpenChannel(fromCommand, null, ChannelOptions.Normal))
        {
            execFrom.DataReceived += output.Write;
            execFrom.ReadStdErr = true;
            execFrom.y.ReadFully = true;

            using (ShellChannel execTo = toSession.OpenChannel(toCommand, null, ChannelOptions.Normal))
            {
                execTo.DataReceived += output.Write;
                execTo.ReadStdErr = true;
                execTo.y.ReadFully = true;

                byte[] buffer = new byte[1048576];
            
                while (true)
                {
                    int nread = execFrom.y.Read(buffer, 0, buffer.Length);
                    // A read of zero bytes ends the loop; SendEof then lets the destination tar
                    // see the end of its input and finish.
                    if (nread == 0) 
                        break;
                    execTo.k1.Write(buffer, 0, nread);
                    ret += nread;
                }

                execTo.SendEof();
            }
            failed |= execFrom.Available != 0;
        }

        // The collected output is delivered before the failure exception is thrown, so the
        // callback sees the remote messages for a failed copy too.
        if (messageCallback != null)
            using (MemoryStream ms = output.ToStream())
                if (ms != null)
                    using (StreamReader rd = new StreamReader(ms))
                        while (!rd.EndOfStream)
                        {
                            string str = rd.ReadLine();
                            if (str == null) break;
                            messageCallback(null, str);
                        }

        if (failed)
            throw new Exception("Failed to transfer " + fromRemoteDir + " to " + toRemoteDir);
        return ret;
    }

    void DevOutput(string str)
    {
        if (Log != null)
            Log(this, str);
    }

    /// <summary>
    /// Both handlers report a finished file as Completed with zero counts and offsets.
    /// </summary>
    void OnFileExtracted(string fileName)
    {
        DownloadedFileCallback(true, fileName, 0, 0, 0, 0);
    }

    void OnRetriedFileExtracted(string fileName)
    {
        DownloadedFileCallback(true, fileName, 0, 0, 0, 0);
    }

    /// <summary>
    /// Backslash-escapes the four characters that stay special inside double quotes for a POSIX
    /// shell, so the result must be placed between double quotes. For example, a"b$c becomes
    /// a\"b\$c. A null value gives null.
    /// </summary>
    static string EscapeShellArgument(string value)
    {
        if (value == null)
            return null;
        StringBuilder escaped = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            if (ch == '"' || ch == '\\' || ch == '$' || ch == '`')
                escaped.Append('\\');
            escaped.Append(ch);
        }
        return escaped.ToString();
    }

    /// <summary>
    /// Replaces each apostrophe with '\'' (close the quote, an escaped apostrophe, reopen), so that
    /// it's inside single quotes becomes it'\''s. The result must itself sit between single quotes.
    /// </summary>
    static string EscapeSingleQuoted(string value)
    {
        if (value == null)
            return null;
        return value.Replace("'", "'\\''");
    }

    /// <summary>
    /// Largest byte position seen by DownloadedFileCallback on the first tar pass;
    /// RetriedFileCallback adds retry progress on top of it.
    /// </summary>
    long m_TotalFilesSoFar;

    public static class TarCommands
    {
        /// <summary>
        /// touchFiles adds -m, so extracted files get the extraction time instead of the times
        /// stored in the archive.
        /// </summary>
        public static string TarExtractCommand(string directory, bool touchFiles)
        {
            if (touchFiles)
                return string.Format("cd \"{0}\" && tar -xmf -", EscapeShellArgument(directory));
            return string.Format("cd \"{0}\" && tar -xf -", EscapeShellArgument(directory));
        }

        /// <summary>
        /// Builds a command such as cd "/src" &amp;&amp; tar --exclude='*.o' -cf - * that writes an
        /// archive to standard output. The filter is added without quotes so the remote shell
        /// expands it, and each exclude is single-quoted so tar, not the shell, matches it.
        /// </summary>
        public static string TarCreateCommand(string directory, bool followLinks, string filter = "*", string[] excludes = null)
        {
            string flags = followLinks ? "h" : "";
            StringBuilder excludeArgs = new StringBuilder();
            if (excludes != null)
                foreach (string exclude in excludes)
                    excludeArgs.AppendFormat(" --exclude='{0}'", EscapeSingleQuoted(exclude));
            return string.Format("cd \"{0}\" && tar{1} -c{2}f - {3}", EscapeShellArgument(directory), excludeArgs, flags, filter);
        }

        /// <summary>
        /// Like TarCreateCommand, but -T makes tar read the names to archive from listFile, one per
        /// line, instead of taking them from the command line.
        /// </summary>
        public static string TarListFilesCommand(string directory, bool followLinks, string listFile, string[] excludes = null)
        {
            string flags = followLinks ? "h" : "";
            StringBuilder excludeArgs = new StringBuilder();
            if (excludes != null)
                foreach (string exclude in excludes)
                    excludeArgs.AppendFormat(" --exclude='{0}'", EscapeSingleQuoted(exclude));
            return string.Format("cd \"{0}\" && tar{1} -c{2}T \"{3}\" -f -", EscapeShellArgument(directory), excludeArgs, flags, EscapeShellArgument(listFile));
        }
    }

    /// <summary>
    /// Collects raw bytes from DataReceived events; its Write method takes the sender, data,
    /// offset, count and tag that such handlers receive. The array is resized on every write, so
    /// each call copies all the data gathered so far.
    /// </summary>
    private class OutputBuffer
    {
        private byte[] m_Data = new byte[0];

        public void Write(object sender, byte[] data, int offset, int count, int tag)
        {
            int oldLength = m_Data.Length;
            Array.Resize(ref m_Data, oldLength + count);
            Array.Copy(data, offset, m_Data, oldLength, count);
        }

        /// <summary>
        /// Returns null when nothing was written, which both readers check before creating a
        /// StreamReader.
        /// </summary>
        internal MemoryStream ToStream()
        {
            if (m_Data.Length == 0)
                return null;
            return new MemoryStream(m_Data);
        }

        internal void Clear()
        {
            m_Data = new byte[0];
        }
    }
}
