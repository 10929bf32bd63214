/*
 * Supplies lazily cached highlight brushes and the completion list for include paths. CollectItems
 * lists files and folders from the given search directories, reading local ones from the file
 * system and remote ones through provider.ResolveArtifacts, then repeats the listing for a
 * fallback directory whose new entries come out dimmed. Each IncludeItem builds a description that
 * can open its path. HandleKey writes the chosen name over the path segment at the cursor and may
 * append a separator or closing character; IsCommitChar decides which typed characters reach it.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Builds one SolidColorBrush per BrushKind on first request and keeps it for later calls.
/// </summary>
public class BrushPalette
{
    /// <summary>
    /// Cache indexed by (int)BrushKind; it stays null until the first GetBrush call and only grows,
    /// never shrinks.
    /// </summary>
    private SolidColorBrush[] _brushes;

    /// <summary>
    /// Colors use Color.FromArgb(alpha, red, green, blue), so 0x30 alpha is 48 of 255, roughly 19%
    /// opacity, letting the text show through.
    /// </summary>
    public static Color OliveFaint
    {
        get { return Color.FromArgb(0x30, 0x80, 0x80, 0x00); }
    }

    public static Color BlueFaint
    {
        get { return Color.FromArgb(0x30, 0x80, 0x80, 0xc0); }
    }

    public static Color GreenTint
    {
        get { return Color.FromArgb(0x40, 0x45, 0xa7, 0x3b); }
    }

    public static Color OliveStrong
    {
        get { return Color.FromArgb(112, 128, 128, 0); }
    }

    public static Color RedTint
    {
        get { return Color.FromArgb(0x40, 232, 0x39, 0x42); }
    }

    /// <summary>
    /// Several kinds share one color. Any kind without a case yields null, which GetBrush stores
    /// and returns.
    /// </summary>
    SolidColorBrush CreateBrush(BrushKind kind)
    {
        switch (kind)
        {
            case BrushKind.Highlight:
                return new SolidColorBrush(BrushPalette.OliveFaint);
            case BrushKind.SecondaryHighlight:
                return new SolidColorBrush(BrushPalette.BlueFaint);
            case BrushKind.Success:
            case BrushKind.Added:
                return new SolidColorBrush(BrushPalette.GreenTint);
            case BrushKind.Error:
            case BrushKind.Removed:
                return new SolidColorBrush(BrushPalette.RedTint);
            case BrushKind.StrongHighlight:
            case BrushKind.CurrentLine:
                return new SolidColorBrush(BrushPalette.OliveStrong);
            default:
                return null;
        }
    }

    /// <summary>
    /// When the slot is empty, the array is resized to exactly (int)kind + 1 if it is too short
    /// (kind 5 on a 3-slot array gives 6 slots), then filled. A null from CreateBrush leaves the
    /// slot empty, so that kind is rebuilt on each call.
    /// </summary>
    public SolidColorBrush GetBrush(BrushKind kind)
    {
        var brush = _brushes?.TryGet((int)kind);
        if (brush == null)
        {
            if (_brushes == null || _brushes.Length <= (int)kind)
                System.Array.Resize(ref _brushes, (int)kind + 1);
            _brushes[(int)kind] = brush = CreateBrush(kind);
        }
        return brush;
    }
}

/// <summary>
/// Acts as both the list source and the inserter for include-path completion; _useQuotes chooses
/// which closing character HandleKey appends after a file name.
/// </summary>
class IncludePathCompletion : CompletionProviderBase, ICompletionInserter
{
    EditorContext _editor;
    private readonly bool _useQuotes;

    public class IncludeItem : CompletionItemBase
    {
        public readonly string FullPath;
        public readonly bool IsDirectory;
        public readonly bool IsSecondPass;
        public readonly bool IsPlaceholder;
        /// <summary>
        /// Second-pass and placeholder items start dimmed. The icon favours placeholder over
        /// directory, so a placeholder directory shows the package icon.
        /// </summary>
        public IncludeItem(string fullPath, string name, bool isDirectory, bool isSecondPass, bool isPlaceholder = false) : base(name, _IconForFile(isDirectory, isPlaceholder))
        {
            this.FullPath = fullPath;
            this.IsDirectory = isDirectory;
            this.IsSecondPass = isSecondPass;
            if (isSecondPass || isPlaceholder)
                Flags |= CompletionItemFlags.Dimmed;
            this.IsPlaceholder = isPlaceholder;
        }

        /// <summary>
        /// Orders by display text, ignoring case with invariant culture. A null item or text sorts
        /// before any string, as StringComparer does with nulls.
        /// </summary>
        public static int CompareByName(IncludePathCompletion.IncludeItem left, IncludePathCompletion.IncludeItem right)
        {
            return System.StringComparer.InvariantCultureIgnoreCase.Compare(left?.Text, right?.Text);
        }

        /// <summary>
        /// Removes only the Dimmed flag, leaving any other flags set by the base class.
        /// </summary>
        public void ClearFlag()
        {
            Flags &= ~CompletionItemFlags.Dimmed;
        }

        public override CompletionDescription BuildDescription(CompletionContext context)
        {
            return new IncludeItemDescription(this);
        }


        class IncludeItemDescription : CompletionDescription, IDescriptionHost
        {
            public readonly IncludeItem Source;
            /// <summary>
            /// Must be assigned before Execute is called on a file item, because Execute reaches
            /// the editor services through it.
            /// </summary>
            PathUtilities2 _editor;
            private readonly string _description;
            private readonly string _extraText;
            private readonly string _actionText;

            public PathUtilities2 Editor
            {
                get { return _editor; }
                set { _editor = value; }
            }

            /// <summary>
            /// Each line ends with "\r\n". Reading Description while building works because
            /// _description holds the path line before anything is appended. If the listing or
            /// timestamp read throws, the text keeps only what was written so far, but the action
            /// text is still set.
            /// </summary>
            public IncludeItemDescription(IncludeItem item)
            {
                Source = item;
                var path = item.FullPath;
                // The description always starts with the full path; for remote paths (where IsUnixPath is
                // true) no file-system details or action are added.
                _description = path + "\r\n";
                if (!PathUtilities2.IsUnixPath(path))
                {
                    if (item.IsDirectory)
                    {
                        try
                        {
                            if (path != null)
                                _description = Description + "Contains: " + Directory.GetFiles(path).Length + " files\r\n";
                        }
                        catch
                        {
                        }

                        _actionText = "Open in Explorer";
                    }
                    else
                    {
                        try
                        {
                            var lastWrite = File.GetLastWriteTime(path);
                            _description = Description + "Last modified: " + lastWrite.ToString() + "\r\n";
                        }
                        catch
                        {
                        }

                        _actionText = "Open in Visual Studio";
                    }
                }
            }

            public string Description
            {
                get { return _description; }
            }

            public string ExtraText
            {
                get { return _extraText; }
            }

            public string ActionText
            {
                get { return _actionText; }
            }

            public void Execute()
            {
                // Remote paths have no action; folders open only if they still exist, and files
                // open in the editor through Services when it is set.
                if (!PathUtilities2.IsUnixPath(Source.FullPath))
                    if (Source.IsDirectory)
                    {
                        if (Directory.Exists(Source.FullPath))
                            Process.Start(Source.FullPath);
                    }
                    else
                        Editor.Services?.GoTo(Source.FullPath, SourceRange.Invalid, false);
            }
        }
    }

    static SpecialCategoryIcon _IconForFile(bool isDirectory, bool isPlaceholder)
    {
        return isPlaceholder ? SpecialCategoryIcon.Package : isDirectory ? SpecialCategoryIcon.Folder : SpecialCategoryIcon.File;
    }

    /// <summary>
    /// Returns a flat, case-insensitively sorted list. Names already added in an earlier directory
    /// or pass are skipped, so earlier search directories take priority and fallback entries appear
    /// only when their relative name is new. The subpath is appended to every search directory, so
    /// only the folder being typed is listed.
    /// </summary>
    public static System.Collections.Generic.List<IncludeItem> CollectItems(IToolchainProvider2 provider, string[] directories, string subpath, PathUtilities2 pathContext, string fallbackDirectory)
    {
        string relativePath = subpath;
        var result = new System.Collections.Generic.List<IncludeItem>();
        // Keyed by full path with case ignored, so the same folder reached twice, such as "inc"
        // and "INC\.", is listed once.
        var visitedDirectories =
            new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.InvariantCultureIgnoreCase);
        // Keyed case-sensitively by relative name. Its value marks directories but only the key is
        // ever checked. Files are added before subfolders, so a file wins over a folder of the
        // same name.
        var addedNames = new System.Collections.Generic.Dictionary<string, bool>();
        var excludedExtensions = new System.Collections.Generic.HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);

        // Each setting entry is normalised to a leading dot, so "h;.hpp" becomes ".h" and ".hpp",
        // matching the form Path.GetExtension returns.
        foreach (var extension in (pathContext.Settings.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "")
                 .Split(new[] {';'}))
            excludedExtensions.Add("." + extension.TrimStart('.'));
        var remoteDirectory = directories?.FirstOrDefault(PathUtilities2.IsUnixPath);
        // Pass 0 searches the given directories and pass 1 the fallback directory. Items found in
        // pass 1 are dimmed.
        for (int pass = 0; pass < 2; pass++)
        {
            string[] searchDirectories = pass == 0 ? directories : new[] {fallbackDirectory};
            if (remoteDirectory != null && (relativePath?.StartsWith("/") ?? false))
            {
                int index = remoteDirectory.IndexOf("://");
                if (index == -1)
                    continue;
                index = remoteDirectory.IndexOf('/', index + 3);
                if (index == -1)
                    continue;
                searchDirectories = new[] {remoteDirectory.Substring(0, index)};
            }

            if (searchDirectories == null)
                continue;
            if (!string.IsNullOrEmpty(relativePath))
                searchDirectories = searchDirectories.Select(dir => string.IsNullOrEmpty(dir) || PathUtilities2.IsUnixPath(dir) ? dir + "/" + relativePath : System.IO.Path.Combine(dir, relativePath)).ToArray();

            System.Collections.Generic.Dictionary<string, SourceBundle> bundles = null;
            if (provider != null)
                bundles = provider.ResolveArtifacts(searchDirectories.Where(PathUtilities2.IsUnixPath).ToArray()).ToOverridingDictionary(bundle => bundle.Label);

            foreach (var directory in searchDirectories)
            {
                if (!string.IsNullOrEmpty(directory))
                {
                    try
                    {
                        var fullDirectory = directory;
                        if (!PathUtilities2.IsUnixPath(directory))
                            fullDirectory = System.IO.Path.GetFullPath(directory);

                        if (visitedDirectories.ContainsKey(fullDirectory))
                            continue;
                        visitedDirectories[fullDirectory] = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        string[] files, subdirectories;
                        if (PathUtilities2.IsUnixPath(directory))
                        {
                            var entries = bundles?.GetOrDefault(directory).Entries;
                            if (entries == null)
                                continue;

                            files = entries.Where(x => !x.IsDirectory && x.Name != null).Select(x => directory + "/" + x.Name).ToArray();
                            subdirectories = entries.Where(x => x.IsDirectory && x.Name != null).Select(x => directory + "/" + x.Name).ToArray();
                        }
                        else
                        {
                            if (!Directory.Exists(directory))
                                continue;

                            files = Directory.GetFiles(directory);
                            subdirectories = Directory.GetDirectories(directory);
                        }

                        for (int i = 0; i < files.Length; i++)
                        {
                            var file = files[i];
                            string extension = System.IO.Path.GetExtension(file);
                            // Files without an extension are always kept; files with one are kept
                            // only when IsCodeSenseableExtension accepts the extension, and then only if it is not in
                            // the excluded set.
                            if (extension != "" && !pathContext.IsCodeSenseableExtension(extension))
                                continue;

                            if (excludedExtensions.Contains(extension))
                                continue;

                            // Strips the directory prefix and any leading separators.
                            // "C:\inc\stdio.h" under "C:\inc" gives "stdio.h", and remote entries
                            // built as directory + "/" + name give back their bare name.
                            var name = file.Substring(directory.Length).TrimStart('\\', '/');

                            if (!addedNames.ContainsKey(name))
                            {
                                addedNames[name] = false;
                                result.Add(new IncludeItem(file, name, false, pass == 1));
                            }
                        }

                        for (int i = 0; i < subdirectories.Length; i++)
                        {
                            var subdirectory = subdirectories[i];
                            var name = subdirectory.Substring(directory.Length).TrimStart('\\', '/');
                            string extension = System.IO.Path.GetExtension(subdirectory);
                            // Folders are filtered only by the excluded set, so a folder named
                            // "x.h" is hidden when ".h" is excluded.
                            if (excludedExtensions.Contains(extension) || addedNames.ContainsKey(name))
                                continue;
                            addedNames[name] = true;
                            result.Add(new IncludeItem(subdirectory, name, true, pass == 1));
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Runs after each pass, so the final list interleaves fallback items alphabetically
            // among the first-pass items.
            result.Sort(IncludeItem.CompareByName);
        }

        return result;
    }

    public IncludePathCompletion(EditorContext editor, bool useQuotes)
    {
        this._editor = editor;
        this._useQuotes = useQuotes;
    }

    /// <summary>
    /// Returns true once the text is replaced. It returns false when the selection is not an
    /// IncludeItem or no opening delimiter precedes the cursor, and any exception is logged with
    /// false returned.
    /// </summary>
    public bool HandleKey(CompletionSession2 session)
    {
        try
        {
            var item = session.CurrentBlock as IncludeItem;
            if (item == null)
                return false;

            var cursor = session.TextBuffer.Coordinates;
            var line = session.TextBuffer.TextInRange(SourceRange.MakeSingleLine(cursor.Line, 0, int.MaxValue), true); //Reading the line
            // The segment starts after the nearest '<', '"', '/' or '\' before the cursor and ends
            // at the next delimiter. Without an ending delimiter it runs to the end of the line.
            // With "#include <sys/typ" and the cursor at the end, only "typ" is replaced.
            int start = line.LastIndexOfAny(new[] {'<', '\"', '/', '\\'}, cursor.CharOffset - 1);
            if (start == -1)
                return false;
            start++;
            int end = line.IndexOfAny(new[] {'>', '\"', '/', '\\'}, cursor.CharOffset);
            bool endsWithSlash = false;
            if (end == -1)
                end = int.MaxValue;
            else
                endsWithSlash = (line[end] == '/' || line[end] == '\\');

            session.TextBuffer.ReplaceTextInRange(SourceRange.MakeSingleLine(cursor.Line, start, end), item.Text);
            // A folder gets a trailing '/' unless the commit character or the text already after
            // the segment supplies a separator, which keeps the path open for the next level.
            if (item.IsDirectory)
            {
                if (session.CommitChar != '/' && session.CommitChar != '\\' && !endsWithSlash)
                    session.HandledText('/');
            }
            else if (session.CommitChar != '/' && session.CommitChar != '\\' && session.CommitChar != '>' && session.CommitChar != '\"' && line.IndexOfAny(new[] {'>', '\"'}, cursor.CharOffset) == -1)
                session.HandledText(this._useQuotes ? '\"' : '>');
            return true;
        }
        catch (System.Exception ex)
        {
            _editor.Logger.LogException(ex, "while trying to insert an include file name/dir", ProbeOptions.None);
            return false;
        }
    }

    /// <summary>
    /// Ignores text and offset and never returns null. Tab, line breaks, path separators and
    /// include delimiters commit the selection.
    /// </summary>
    public bool? IsCommitChar(string text, int offset, char ch)
    {
        switch (ch)
        {
            case '\t':
            case '\r':
            case '\n':
            case '"':
            case '>':
            case '<':
            case '/':
            case '\\':
                return true;
        }

        return false;
    }
}
