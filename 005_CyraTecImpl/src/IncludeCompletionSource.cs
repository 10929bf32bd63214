/*
 * Builds and serves a completion list of file and folder names for include directives.
 * CollectIncludes scans the given folders, then the current file's folder, each joined with the
 * partly typed path, and returns de-duplicated IncludeEntry items sorted by name. Folders for
 * which PathHelpers.k4 holds are listed from the remap data in IncludeContext instead of the disk.
 * The resulting list is passed to the constructor, and the display, glyph, tooltip and commit
 * members read it by index. CommitItem replaces the path segment around the caret with the chosen
 * name and may add a slash or closing delimiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using static System.IO.File;
using static System.IO.Path;

/// <summary>
/// Completion for file names in include directives
/// </summary>
internal class IncludeCompletionSource : CompletionSourceBase
{
    private List<IncludeEntry> entries;
    private readonly LanguageServices languageServices;
    private readonly bool isQuotedInclude;
    private readonly bool directoryMode;

    public static List<IncludeEntry> CollectIncludes(IncludeContext result, string[] folders, string curFilePart, CompletionOptions pkg, string curDir)
    {
        // Appends the typed part to a folder. Folders for which PathHelpers.k4 holds are joined
        // with "/", others with Path.Combine.
        var lambda = new Func<string, string>(dir =>
        {
            if (!string.IsNullOrEmpty(dir) && !PathHelpers.k4(dir))
                return Combine(dir, curFilePart);
            return dir + "/" + curFilePart;
        });

        var res = new List<IncludeEntry>();
        var analysedFolders = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        // Keyed by the name relative to its folder and shared by files and folders across both
        // passes. The first folder to supply a name wins, so the current folder's entries cannot
        // shadow earlier ones. Unlike analysedFolders, it compares case-sensitively.
        var analysedFiles = new Dictionary<string, bool>();

        var excludedExtensionsSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        // Each ';'-separated entry gets exactly one leading dot, so "h;.inl" becomes ".h" and
        // ".inl". An empty setting adds just ".".
        foreach (var ext in (pkg.g6.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';'))
            excludedExtensionsSet.Add("." + ext.TrimStart('.'));

        var qualifiedDir = folders?.FirstOrDefault(PathHelpers.k4);
        // Pass 0 scans the given folders and pass 1 the current file's folder. Entries from pass 1
        // are flagged IsLocal.
        for (int nImportedFolder = 0; nImportedFolder < 2; nImportedFolder++)
        {
            var theFolders = nImportedFolder == 0 ? folders : new[] { curDir };

            if (qualifiedDir != null)
            {
                if (curFilePart?.StartsWith("/") ?? false)
                {
                    var slashIdx = qualifiedDir.IndexOf("://");
                    if (slashIdx == -1)
                        continue;

                    slashIdx = qualifiedDir.IndexOf('/', slashIdx + 3);
                    if (slashIdx == -1)
                        continue;

                    theFolders = new[] { qualifiedDir.Substring(0, slashIdx) };
                }
            }

            if (theFolders == null)
                continue;

            if (!string.IsNullOrEmpty(curFilePart))
                theFolders = theFolders.Select(lambda).ToArray();

            Dictionary<string, IncludeSource> remapTable = null;
            // Built only over the k4 folders and keyed by source.b, which the lookup below matches
            // against the folder string.
            if (result != null)
                remapTable = result.j(theFolders.Where(PathHelpers.k4).ToArray()).ToOverridingDictionary(source => source.b, null);

            foreach (string dir in theFolders)
            {
                if (string.IsNullOrEmpty(dir))
                    continue;

                try
                {
                    string fullDir = dir;
                    if (!PathHelpers.k4(dir))
                        fullDir = GetFullPath(dir);
                    // Folders already scanned, compared case-insensitively by full path, are
                    // skipped. If the full path cannot be computed, the folder is still scanned.
                    if (analysedFolders.ContainsKey(fullDir))
                        continue;
                    analysedFolders[fullDir] = true;
                }
                catch
                {
                }

                try
                {
                    string[] files, folders2;
                    if (PathHelpers.k4(dir))
                    {
                        // A folder with no remap data is skipped. Items with a null name are
                        // dropped, and x.f() splits the rest into folders and files.
                        var rdl = remapTable?.GetOrDefault(dir).a;
                        if (rdl == null)
                            continue;

                        files = rdl.Where(x => !x.f() && x.g != null).Select(item => dir + "/" + item.g).ToArray();
                        folders2 = rdl.Where(x => x.f() && x.g != null).Select(item => dir + "/" + item.g).ToArray();
                    }
                    else
                    {
                        if (!Directory.Exists(dir))
                            continue;
                        files = Directory.GetFiles(dir);
                        folders2 = Directory.GetDirectories(dir);
                    }
                    foreach (string file in files)
                    {
                        string ext = GetExtension(file);
                        // Files with an extension must pass pkg.q6 and not be in the excluded set.
                        // Files without an extension are kept unless "." is excluded.
                        if (ext != "" && !pkg.q6(ext))
                            continue;
                        if (excludedExtensionsSet.Contains(ext))
                            continue;
                        // The name is the path relative to the scanned folder. When the typed part
                        // was "sub", a file "inc\sub\a.h" found under "inc\sub" is named "a.h".
                        string fileName = file.Substring(dir.Length).TrimStart('\\', '/');
                        if (analysedFiles.ContainsKey(fileName))
                            continue;
                        analysedFiles[fileName] = false;
                        res.Add(new IncludeEntry() { Path = file, Name = fileName, IsLocal = nImportedFolder == 1 });
                    }

                    foreach (string folder2 in folders2)
                    {
                        string folderName = folder2.Substring(dir.Length).TrimStart('\\', '/');
                        // Folders are not checked against pkg.q6, only against the excluded
                        // extensions; a folder named "x.bak" is dropped if ".bak" is excluded.
                        string ext = GetExtension(folder2);
                        if (excludedExtensionsSet.Contains(ext))
                            continue;
                        if (analysedFiles.ContainsKey(folderName))
                            continue;
                        analysedFiles[folderName] = true;
                        res.Add(new IncludeEntry() { Path = folder2, Name = folderName, IsDirectory = true, IsLocal = nImportedFolder == 1 });
                    }
                }
                catch
                {
                }
            }

            // Sorting after each pass leaves the final list, both passes included, ordered
            // case-insensitively by name.
            res.Sort(IncludeEntry.CompareByName);
        }
        return res;
    }

    public IncludeCompletionSource(LanguageServices services, List<IncludeEntry> names, bool isQuotedInclude, int startLine, int startCharOffset, bool directoryMode) : base(services, startLine, startCharOffset)
    {
        this.entries = new List<IncludeEntry>();
        languageServices = services;

        // Keeps the caller's list itself, not a copy, replacing the empty list created above.
        this.entries = names;
        this.isQuotedInclude = isQuotedInclude;
        this.directoryMode = directoryMode;
    }

    public override int Count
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

    public override string GetSortText(int index)
    {
        if (index < 0 || index >= entries.Count)
            return null;
        return entries[index].Name;
    }

    public override int GetGlyphIndex(int index)
    {
        if (index < 0 || index >= entries.Count)
            return -1;

        bool isDirectory = entries[index].IsDirectory;
        CompletionOptions.IconKind iType;
        if (entries[index].IsHidden)
            iType = CompletionOptions.IconKind.Hidden;
        else if (isDirectory)
            iType = CompletionOptions.IconKind.Folder;
        else
            iType = CompletionOptions.IconKind.File;
        return bi.h4.s1(iType);
    }

    public override bool SmartSuggestionEnabled { get { return true; } }
    /// <summary>
    /// Out-of-range indexes count as accessible. In directory mode, hidden entries are
    /// inaccessible; otherwise, entries from the current file's folder are.
    /// </summary>
    public override bool IsAccessible(int index)
    {
        if (index < 0 || index >= entries.Count)
            return true;

        if (directoryMode)
            return !entries[index].IsHidden;
        else
            return !entries[index].IsLocal;
    }

    public override bool IsTypeMember(int index)
    {
        return false;
    }

    public override int DefaultGroup { get { return 0; } }

    protected override int GetItemKind(int index)
    {
        return 0;
    }

    /// <summary>
    /// For paths where k4 holds, the tooltip is only the path. For disk folders it adds the file
    /// count and an action that opens the folder through Process.Start. For files it adds the last
    /// write time and an action that opens the file through bi.h4.v3. Failures reading either are
    /// ignored.
    /// </summary>
    public override string GetDescriptionText(int index, bool cts, out string s1, out string s2, out EventHandler action)
    {
        if (index < 0 || index >= entries.Count)
        {
            s1 = s2 = null;
            action = null;
            return "";
        }

        s1 = "";
        s2 = null;
        action = null;

        string sPath = entries[index].Path;
        string sTooltip = sPath + "\r\n";
        if (!PathHelpers.k4(sPath))
        {
            if (entries[index].IsDirectory)
            {
                try
                {
                    if (sPath != null)
                        sTooltip += "Contains: " + Directory.GetFiles(sPath).Length + " files\r\n";
                }
                catch
                {
                }
                s1 = "";
                s2 = "Open in Explorer";
                action = (sender, args) => Process.Start(sPath);
            }
            else
            {
                try
                {
                    var lastWrite = GetLastWriteTime(sPath);
                    sTooltip += "Last modified: " + lastWrite.ToString() + "\r\n";
                }
                catch
                {
                }
                s1 = "";
                s2 = "Open in Visual Studio";
                action = (sender, args) => bi.h4.v3(sPath, -1, -1);
            }
        }
        return sTooltip;
    }

    protected override bool UnderscoreFilteringEnabled { get { return false; } }

    /// <summary>
    /// Returns false, with nothing inserted, for a bad id, a zero commitState, no delimiter before
    /// the caret, or any exception, which is logged. sInserted is null in every case.
    /// </summary>
    public override bool CommitItem(IVsTextView view, string sDecl, int id, int commitState, char cNextChar, out string sInserted)
    {
        try
        {
            sInserted = null;
            if (id < 0 || id >= entries.Count || commitState == 0)
            {
                return false;
            }

            IncludeEntry header = entries[id];

            ErrorHandler.ThrowOnFailure(view.GetBuffer(out var buffer));
            ErrorHandler.ThrowOnFailure(view.GetCaretPos(out int iLine, out int iChar));

            ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(iLine, out int iLineLength));
            ErrorHandler.ThrowOnFailure(view.GetTextStream(iLine, 0, iLine, iLineLength, out string sLine));

            // The segment to replace starts just after the last '<', '"', '/' or '\' before the
            // caret and ends at the next one at or after it, or at line end. In #include
            // "dir/bar.h" with the caret after "ba", the span is "bar.h".
            int nStart = sLine.LastIndexOfAny(new char[] { '<', '"', '/', '\\' }, iChar - 1);
            if (nStart == -1)
                return false;
            nStart++;

            int nEnd = sLine.IndexOfAny(new char[] { '>', '"', '/', '\\' }, iChar);
            bool bEndsWithDelim = false;
            if (nEnd == -1)
                nEnd = iLineLength;
            else
                bEndsWithDelim = sLine[nEnd] == '/' || sLine[nEnd] == '\\';

            ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(iLine, nStart, nEnd - nStart, header.Name, header.Name.Length));


            // A directory gets a trailing '/' unless the user typed a slash or one already
            // follows.
            if (header.IsDirectory)
            {
                switch (cNextChar)
                {
                    case '/':
                    case '\\':
                        break;
                    default:
                        if (!bEndsWithDelim)
                            w(view, '/');
                        break;
                }
            }
            else
            {
                switch (cNextChar)
                {
                    case '/':
                    case '\\':
                    case '>':
                    case '"':
                        break;
                    default:
                        // A file is closed with '"' for quoted includes or '>' otherwise. This is
                        // skipped if the typed character is a delimiter, or if a '>' or '"'
                        // already appears at or after the caret.
                        if (sLine.IndexOfAny(new char[] { '>', '"' }, iChar) == -1)
                            w(view, this.isQuotedInclude ? '"' : '>');
                        break;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            bi.s6.f_2(ex, "while trying to insert an include file name/dir");
            sInserted = null;
            return false;
        }
    }

    public struct IncludeEntry
    {
        public string Path;
        public string Name;
        public bool IsDirectory;
        public bool IsLocal;
        public bool IsHidden;

        /// <summary>
        /// Orders by name with an invariant, case-insensitive comparison, so "a.h" and "A.h"
        /// compare equal.
        /// </summary>
        public static int CompareByName(IncludeEntry left, IncludeEntry right)
        {
            return StringComparer.InvariantCultureIgnoreCase.Compare(left.Name, right.Name);
        }
    }

    /// <summary>
    /// Decides from triggerChar alone: Tab, newline, carriage return, angle brackets, double quote
    /// and either slash commit; all other characters do not.
    /// </summary>
    public override Nullable<bool> IsCommitChar(string key, int triggerId, char triggerChar)
    {
        switch (triggerChar)
        {
            case '\t':
            case '\n':
            case '\r':
            case '<':
            case '>':
            case '"':
            case '/':
            case '\\':
                return true;
            default:
                return false;
        }
    }
}
