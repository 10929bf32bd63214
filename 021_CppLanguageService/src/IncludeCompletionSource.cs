/*
 * Offers #include file-name completion. BuildIncludeList walks the include directories and then a
 * fallback directory, collecting file and subdirectory names relative to each directory, and the
 * constructor takes that list for display. Local directories are read with System.IO; paths
 * accepted by ni3.n5 are listed through the fi2 remote file system, in one batched call per pass.
 * The instance answers the completion list's queries by index into that list. TryCommit rewrites
 * the path segment around the caret, then appends a separator after a folder or a closing
 * delimiter after a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using CyraTec;
using ZalmeZa;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;

partial class IncludeCompletionSource : ye1
{
    /// <summary>
    /// One completion entry. Name is the part of FullPath after the listed directory, with leading
    /// separators trimmed, and it serves as both the displayed text and the inserted text.
    /// </summary>
    public struct IncludeEntry
    {
        public string FullPath;
        public string Name;
        /// <summary>
        /// BuildIncludeList leaves IsPackage false; GetImageIndex and IsSelectable read it.
        /// </summary>
        public bool IsDirectory, IsPackage;
        /// <summary>
        /// Set for entries found in the second pass, which lists fallbackDirectory; IsSelectable
        /// uses it to reject those entries.
        /// </summary>
        public bool IsFromFallbackDirectory;
        /// <summary>
        /// Case-insensitive, culture-invariant ordering, used to sort the result after each pass.
        /// </summary>
        public static int CompareByName(IncludeEntry first, IncludeEntry second)
        {
            return StringComparer.InvariantCultureIgnoreCase.Compare(first.Name, second.Name);
        }
    }
    /// <summary>
    /// Returns entries sorted by name, built in two passes: pass 0 lists includeDirectories and
    /// pass 1 lists fallbackDirectory. seenNames spans both passes and directories are read in
    /// order, so the first directory that yields a relative name wins and later duplicates are
    /// dropped. Fallback entries therefore only add names the include directories lack. A failure
    /// while reading a directory is swallowed, and whatever entries were added before it remain.
    /// </summary>
    public static List<IncludeEntry> BuildIncludeList(fi2 remoteFileSystem, string[] includeDirectories, string subdirectory, CppLanguageServiceObject languageService, string fallbackDirectory)
    {
        List<IncludeEntry> result = new List<IncludeEntry>();
        // Normalised full paths already listed, compared case-insensitively, so the same directory
        // reached twice (e.g. "inc" and "a/../inc") is read only once.
        Dictionary<string, bool> visitedDirectories = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        // Relative names already emitted, compared case-sensitively. The value records directory
        // (true) or file (false), but only the key is checked.
        Dictionary<string, bool> seenNames = new Dictionary<string, bool>();
        HashSet<string> excludedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        // Each ';'-separated setting item is normalised to a leading dot, so "inl;.tlh" becomes
        // ".inl" and ".tlh". A null setting yields the single entry ".".
        foreach (string extension in (languageService.Settings.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';'))
            excludedExtensions.Add("." + extension.TrimStart('.'));
        // First include directory that ni3.n5 accepts. When one exists, an absolute subdirectory
        // is resolved against its scheme-and-host root instead of the listed directories.
        string firstRemoteDirectory = includeDirectories?.FirstOrDefault(ni3.n5);
        for (int pass = 0; pass < 2; pass++)
        {
            string[] directories = pass == 0 ? includeDirectories : new string[] { fallbackDirectory };
            if (firstRemoteDirectory != null)
            {
                if (subdirectory?.StartsWith("/") == true)
                {
                    int position = firstRemoteDirectory.IndexOf("://");
                    if (position == -1) continue;
                    position = firstRemoteDirectory.IndexOf('/', position + 3);
                    if (position == -1) continue;
                    directories = new[] { firstRemoteDirectory.Substring(0, position) };
                }
            }
            if (directories == null)
                continue;
            // Local paths are joined with Path.Combine. Empty paths and paths accepted by ni3.n5
            // are joined with "/" as plain strings.
            if (!string.IsNullOrEmpty(subdirectory))
                directories = directories.Select(dir => !string.IsNullOrEmpty(dir) && !ni3.n5(dir) ? Path.Combine(dir, subdirectory) : dir + "/" + subdirectory).ToArray();
            Dictionary<string, jw3> remoteListings = null;
            // One batched listing call covers all such directories of this pass. The results are
            // keyed by listing.a so the loop below can look each directory up.
            if (remoteFileSystem != null)
                remoteListings = remoteFileSystem.o1(directories.Where(ni3.n5).ToArray()).ToOverridingDictionary(listing => listing.a);
            foreach (string directory in directories)
            {
                if (string.IsNullOrEmpty(directory))
                    continue;

                // A GetFullPath failure is ignored and the directory is still listed; only the
                // duplicate check is lost for it.
                try
                {
                    string fullPath = directory;
                    if (!ni3.n5(directory))
                        fullPath = Path.GetFullPath(directory);
                    if (visitedDirectories.ContainsKey(fullPath))
                        continue;
                    else
                        visitedDirectories[fullPath] = true;
                }
                catch
                {
                }

                try
                {
                    string baseDirectory = directory;
                    IEnumerable<string> files, subdirectories;
                    // For remote listings, items whose c() is true become subdirectories and the
                    // rest become files. Items with a null name d are dropped, and a null item
                    // array skips the directory.
                    if (ni3.n5(baseDirectory))
                    {
                        ap3[] items = remoteListings != null ? remoteListings.GetOrDefault(baseDirectory).b : null;
                        if (items == null)
                            continue;
                        files = items.Where(item => !item.c() && item.d != null).Select(item => baseDirectory + "/" + item.d);
                        subdirectories = items.Where(item => item.c() && item.d != null).Select(item => baseDirectory + "/" + item.d);
                    }
                    else
                    {
                        if (!Directory.Exists(baseDirectory))
                            continue;
                        files = Directory.GetFiles(baseDirectory);
                        subdirectories = Directory.GetDirectories(baseDirectory);
                    }

                    foreach (string file in files)
                    {
                        string extension = Path.GetExtension(file);
                        // Files without an extension (such as the standard header "vector") are
                        // kept. Any other file needs a supported source extension that is not
                        // excluded.
                        if (extension != "" && !languageService.IsSupportedFileExtension(extension))
                            continue;

                        if (excludedExtensions.Contains(extension))
                            continue;

                        // The relative name is the path after baseDirectory with leading '\\' or
                        // '/' trimmed, e.g. "/usr/include/stdio.h" under "/usr/include" gives
                        // "stdio.h".
                        string name = file.Substring(baseDirectory.Length).TrimStart('\\', '/');
                        if (seenNames.ContainsKey(name))
                            continue;
                        seenNames[name] = false;
                        result.Add(new IncludeEntry() { FullPath = file, Name = name, IsFromFallbackDirectory = (pass == 1) });
                    }
                    foreach (string subdirectoryPath in subdirectories)
                    {
                        string name = subdirectoryPath.Substring(baseDirectory.Length).TrimStart('\\', '/');
                        // Directories are filtered by the excluded extensions too, so a folder
                        // named "x.inl" is hidden when ".inl" is excluded.
                        string extension = Path.GetExtension(subdirectoryPath);
                        if (excludedExtensions.Contains(extension))
                            continue;

                        if (seenNames.ContainsKey(name))
                            continue;

                        seenNames[name] = true;

                        result.Add(new IncludeEntry() { FullPath = subdirectoryPath, Name = name, IsDirectory = true, IsFromFallbackDirectory = (pass == 1) });
                    }
                }
                catch
                {
                }
            }
            // Sorting after each pass re-sorts the whole list, so fallback entries are merged into
            // name order rather than appended at the end.
            result.Sort(IncludeEntry.CompareByName);
        }
        return result;
    }

    /// <summary>
    /// usesQuotes selects '"' rather than '&gt;' as the closing delimiter TryCommit appends after a
    /// file. excludePackages changes which entries IsSelectable rejects.
    /// </summary>
    public IncludeCompletionSource(nh2 owner, List<IncludeEntry> entries, bool usesQuotes, int line, int column, bool excludePackages) : base(owner, line, column)
    {
        this.entries = new List<IncludeEntry>();
        this.owner = owner;
        this.entries = entries;
        this.UsesQuotes = usesQuotes;
        ExcludePackages = excludePackages;
    }
    public override int EntryCount
    {
        get
        {
            return entries.Count;
        }
    }
    public override string GetDisplayText(int index)
    {
        if (index < 0 || index >= entries.Count)
            return null;
        return entries[index].Name;
    }
    public override string GetInsertText(int index)
    {
        if (index < 0 || index >= entries.Count)
            return null;
        return entries[index].Name;
    }
    /// <summary>
    /// Package takes precedence over folder, and folder over file. The chosen custom index is
    /// translated through MapCustomImageIndex.
    /// </summary>
    public override int GetImageIndex(int index)
    {
        if (index < 0 || index >= entries.Count)
            return -1;
        bool isDirectory = entries[index].IsDirectory;
        CppLanguageServiceObject.CustomImageIndex image;
        if (entries[index].IsPackage)
            image = CppLanguageServiceObject.CustomImageIndex.Package;
        else if (isDirectory)
            image = CppLanguageServiceObject.CustomImageIndex.Folder;
        else
            image = CppLanguageServiceObject.CustomImageIndex.File;

        return u.i2.MapCustomImageIndex(image);
    }
    public override bool AllowsCommit
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// With ExcludePackages set, only packages are unselectable; otherwise only fallback-directory
    /// entries are. Out-of-range indexes report true.
    /// </summary>
    public override bool IsSelectable(int index)
    {
        if (index < 0 || index >= entries.Count)
            return true;
        if (ExcludePackages)
            return !entries[index].IsPackage;
        return !entries[index].IsFromFallbackDirectory;

    }
    public override bool IsEmphasized(int index)
    {
        return false;
    }
    public override int Priority
    {
        get
        {
            return 0;
        }
    }
    protected override int GetItemKind(int index)
    {
        return 0;
    }
    /// <summary>
    /// Local entries show the full path plus a file count (folders) or last-write time (files),
    /// with a link that opens them. Entries accepted by ni3.n5 show only the path. An I/O error
    /// just omits the extra line.
    /// </summary>
    public override string GetDescription(int index, bool extended, out string prefix, out string linkText, out EventHandler linkHandler)
    {
        if (index < 0 || index >= entries.Count)
        {
            prefix = linkText = null;
            linkHandler = null;
            return "";
        }

        prefix = "";
        linkText = null;
        linkHandler = null;
        string path = entries[index].FullPath;
        string description = path + "\r\n";

        if (!ni3.n5(path))
        {
            if (entries[index].IsDirectory)
            {
                try { description = description + "Contains: " + Directory.GetFiles(path).Length + " files\r\n"; }
                catch { };
                prefix = "";
                linkText = "Open in Explorer";
                linkHandler = (sender, args) => Process.Start(path);
            }
            else
            {
                try
                {
                    DateTime lastWrite = File.GetLastWriteTime(path);
                    description = description + "Last modified: " + lastWrite.ToString() + "\r\n";
                }
                catch { }

                prefix = "";
                linkText = "Open in Visual Studio";
                linkHandler = (sender, args) => u.i2.OpenLocation(path, -1, -1);
            }
        }
        return description;

    }
    protected override bool IsFilterable
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Replaces the path segment around the caret with entry.Name. The segment starts after the
    /// last '&lt;', '"', '/' or '\\' before the caret and ends at the next '&gt;', '"', '/' or '\\'
    /// at or after it, or at line end. Example: in "#include &lt;sys/ty" with the caret at 16, the
    /// '/' at 13 gives start 14, no end delimiter gives end 16, and "ty" is replaced.
    /// </summary>
    public override bool TryCommit(IVsTextView view, string typedText, int index, int matchFlags, char commitChar, out string insertedText)
    {
        try
        {
            insertedText = null;
            // Out-of-range indexes and empty matches are rejected without committing.
            if (index < 0 || index >= entries.Count || matchFlags == 0)
                return false;

            IncludeEntry entry = entries[index];

            IVsTextLines lines;
            ErrorHandler.ThrowOnFailure(view.GetBuffer(out lines));
            int line, caretColumn;
            ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out caretColumn));
            int lineLength;
            ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out lineLength));
            string lineText;
            ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, lineLength, out lineText));
            int start = lineText.LastIndexOfAny(new char[] { '<', '"', '/', '\\' }, caretColumn - 1);
            if (start == -1)
                return false;
            start++;


            int end = lineText.IndexOfAny(new char[] { '>', '"', '/', '\\' }, caretColumn);
            bool endsWithSeparator = false;
            if (end == -1)
                end = lineLength;
            else
                endsWithSeparator = lineText[end] == '/' || lineText[end] == '\\';

            ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(line, start, end - start, entry.Name, entry.Name.Length));

            // After a folder, a '/' is passed to f1 unless the commit character was itself a
            // separator or a separator already follows the segment.
            if (entry.IsDirectory)
            {
                switch (commitChar)
                {
                    case '/':
                    case '\\':
                        break;
                    default:
                        if (!endsWithSeparator)
                            f1(view, '/');
                        break;
                }
            }
            else
            {
                switch (commitChar)
                {
                    case '/':
                    case '\\':
                        break;
                    default:
                        // After a file, the closing delimiter is added only when the commit
                        // character was neither '>' nor '"' and neither character appears after
                        // the caret. This keeps an existing close from being duplicated.
                        if (commitChar == '>' || commitChar == '\"' || lineText.IndexOfAny(new char[] { '>', '\"' }, caretColumn) != -1)
                            break;
                        f1(view, UsesQuotes ? '\"' : '>');
                        break;
                }
            }

            return true;
        }
        catch (Exception err)
        {
            // Any failure is logged and reported as no commit, with insertedText null.
            u.u2.f_2(err, "while trying to insert an include file name/dir");
            insertedText = null;
            return false;
        }
    }
    /// <summary>
    /// Tab, line breaks, double quote, angle brackets and both separators commit the selection;
    /// every other character does not.
    /// </summary>
    public override bool? IsCommitChar(string text, int position, char commitChar)
    {
        switch (commitChar)
        {
            case '\t':
            case '\n':
            case '\r':
            case '\"':
            case '/':
            case '<':
            case '>':
            case '\\':
                return true;
            default:
                return false;
        }
    }

}
