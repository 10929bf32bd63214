/*
 * Shared data types for a memory viewer and for project editing. AnnotatedMemoryRegion describes
 * an address range, and MemoryWindowPreferences bundles per-window display choices with
 * LiveMemoryWindowSettings, which notifies listeners on every property set. FlexibleFileReference
 * keeps a path both expanded and in its $-variable form. VirtualDirRecord holds a tree of source
 * and header file paths and merges it into a project through IProjectFolderEditContext, either
 * mirroring its subdirectories as folders or putting every file into the starting source and
 * header folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace GalleRio
{
    public class AnnotatedMemoryRegion
    {
        public UInt64 Address { get; set; }
        public int Size { get; set; }
        public bool IsCode { get; set; }
        public string Name { get; set; }
        public string File { get; set; }
        public int Line { get; set; }
        public string UserFriendlyLocation => string.IsNullOrEmpty(File) ? "" : $"{Path.GetFileName(File)}: {Line + 1}";

        public override string ToString()
        {
            // The end address is Address plus Size, e.g. Address 0x1000, Size 16, IsCode true
            // gives "0x1000 - 0x1010: Name (code)".
            return $"0x{Address:x} - 0x{Address + (uint)Size:x}: {Name} (" + (IsCode ? "code" : "data") + ")";
        }
    }

    /// <summary>
    /// New instances start in symbolic mode with the status bar on and one-byte hexadecimal data
    /// with ANSI text; ExpressionHistory and LiveMemorySettings start null, so readers must check
    /// them before use.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MemoryWindowPreferences
	{
		public bool SymbolicMode = true;
		public MemoryWindowFormat Format = new MemoryWindowFormat { DataWidth = MemoryWindowDataWidth.OneByte, DataFormat = MemoryWindowDataFormat.Hexadecimal, TextFormat = MemoryWindowTextFormat.ANSI };
		public string[] ExpressionHistory;
		public bool TakeAddressMode;
		public LiveMemoryWindowSettings LiveMemorySettings;
		public bool ShowStatusBar = true;
		public bool DisplaySymbols;
	}

	[Obfuscation(Exclude = true)]
	public class LiveMemoryWindowSettings : System.ComponentModel.INotifyPropertyChanged
	{
		bool _Enabled, _BreakOnChanges, _AutoRefresh;
		int _RefreshTimeout;

		/// <summary>
		/// Each setter raises PropertyChanged with its own property name even when the new value
		/// equals the old one, so listeners may get repeated notifications.
		/// </summary>
		public bool Enabled { get { return _Enabled; } set { _Enabled = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Enabled")); } }
		public bool BreakOnChanges { get { return _BreakOnChanges; } set { _BreakOnChanges = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("BreakOnChanges")); } }
		public bool AutoRefresh { get { return _AutoRefresh; } set { _AutoRefresh = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("AutoRefresh")); } }
		public int RefreshTimeout { get { return _RefreshTimeout; } set { _RefreshTimeout = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("RefreshTimeout")); } }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}

    public enum EditableByteState
    {
        Loading,
        Inaccessible,
        Changed,
        Normal,
        Missing,
        Blank,
    }


    [Obfuscation(Exclude = true)]
	public enum MemoryWindowDataFormat
	{
		Hexadecimal,
		Signed,
		Unsigned,
	}

	[Obfuscation(Exclude = true)]
	public enum MemoryWindowDataWidth
	{
		None,
		OneByte,
		TwoBytes,
		FourBytes,
		EightBytes,
		Float,
		Double,
	}

	[Obfuscation(Exclude = true)]
	public enum MemoryWindowTextFormat
	{
		None,
		ANSI,
		Unicode,
	}

	[Obfuscation(Exclude = true)]
	public struct MemoryWindowFormat
	{
		public MemoryWindowDataWidth DataWidth;
		public MemoryWindowDataFormat DataFormat;
		public MemoryWindowTextFormat TextFormat;
	}

    public delegate bool ExtensionFilter(string lowercaseExtension);

    public struct ProjectPackageInformation
    {
        public string ToolchainID;
        public string ToolchainVersion;

        public string BSP_ID, BSP_VERSION;
        public string InPlaceBSPSubdir, RelativeBSPPath;
    }

    public class AdvancedFileConfiguration
    {
        public List<ConditionalSetting> Settings;
        /// <summary>
        /// The list is created on first use, so Settings stays null on a configuration that never
        /// had a setting added; duplicates are appended, not merged.
        /// </summary>
        public void AddSetting(string name, string value, string configurationCondition = null)
        {
            if (Settings == null)
                Settings = new List<ConditionalSetting>();
            Settings.Add(new ConditionalSetting { SettingName = name, SettingValue = value, ConfigurationName = configurationCondition });
        }
    }

    public struct ConditionalSetting
    {
        public string ConfigurationName;

        public string SettingName, SettingValue;
    }

    public struct FlexibleFileReference
    {
        public string ExpandedFullPath;
        public string UnexpandedForm;
        public AdvancedFileConfiguration AdditionalConfiguration;

        public FlexibleFileReference(string onlyPath)
        {
            // With a single path the expanded and unexpanded forms are the same string, so
            // HasVariables only reports true if that path itself contains '$'.
            ExpandedFullPath = UnexpandedForm = onlyPath;
            AdditionalConfiguration = null;
        }

        public FlexibleFileReference(string expandedFN, string unexpandedFN)
        {
            ExpandedFullPath = expandedFN;
            UnexpandedForm = unexpandedFN;
            AdditionalConfiguration = null;
        }

        /// <summary>
        /// A null UnexpandedForm counts as having no variables.
        /// </summary>
        public bool HasVariables => UnexpandedForm?.Contains("$") ?? false;

        /// <summary>
        /// Yields the unexpanded form with forward slashes turned into backslashes only when it
        /// contains '$', e.g. "$(ROOT)/src/a.c" becomes "$(ROOT)\src\a.c"; otherwise null.
        /// </summary>
        public string UnexpandedFormIfRelevant => (UnexpandedForm?.Contains("$") ?? false) ? UnexpandedForm.Replace('/', '\\') : null;
        public override string ToString() { return ExpandedFullPath; }
    }

    public struct SourceAndHeaderFolders
    {
        public IProjectFolderEditContext Sources, Headers;

        public SourceAndHeaderFolders(IProjectFolderEditContext sources, IProjectFolderEditContext headers) { Sources = sources; Headers = headers; }

        public SourceAndHeaderFolders MakeSubfolders(string name)
        {
            // Creates one child with the same name under both the source and the header folder,
            // passing no filter, so both trees keep matching shapes.
            return new SourceAndHeaderFolders(Sources.AddFolder(name), Headers.AddFolder(name));
        }
    }

    [Obfuscation(Exclude = true)]
    public class VirtualDirRecord
    {
        public class FileRecord
        {
            public string ShortName, FSPath;
            public AdvancedFileConfiguration AdditionalConfiguration;

            public FileRecord(string fsPath)
            {
                FSPath = fsPath;
                // ShortName is the last path component, e.g. "C:\src\lib\a.c" gives "a.c".
                ShortName = Path.GetFileName(fsPath);
            }

            public override string ToString() { return FSPath; }
        }

        public string ShortName;
        public List<VirtualDirRecord> Subdirs = new List<VirtualDirRecord>();
        public List<FileRecord> SourceFiles = new List<FileRecord>();
        public List<FileRecord> HeaderFiles = new List<FileRecord>();

        /// <summary>
        /// Only direct contents are checked; a directory whose subdirectories are all empty still
        /// counts as non-empty.
        /// </summary>
        public bool Empty => Subdirs.Count == 0 && SourceFiles.Count == 0 && HeaderFiles.Count == 0;

        public override string ToString() { return $"{ShortName}: {SourceFiles.Count + HeaderFiles.Count} files, {Subdirs.Count} dirs"; }

        /// <summary>
        /// Counts headers and sources of this directory plus those of every subdirectory, depth
        /// first.
        /// </summary>
        public int CountFilesRecursively()
        {
            int rv = HeaderFiles.Count + SourceFiles.Count;
            foreach (var dir in Subdirs)
                rv += dir.CountFilesRecursively();
            return rv;
        }

        /// <summary>
        /// Within each directory headers are appended before sources, then subdirectories are
        /// visited in list order, so the output order is deterministic for a given tree.
        /// </summary>
        void ExportFilesRecursively(List<string> files)
        {
            foreach (var fi in HeaderFiles.Concat(SourceFiles))
                files.Add(fi.FSPath);
            foreach (var dir in Subdirs)
                dir.ExportFilesRecursively(files);
        }

        /// <summary>
        /// Walks the whole tree and builds a new array on every read.
        /// </summary>
        public string[] AllFilesRecursively { get { List<string> rv = new List<string>(); ExportFilesRecursively(rv); return rv.ToArray(); } }


        /// <summary>
        /// With bypassRootFilters both sources and headers go to the root folder; otherwise the
        /// edit context's categorized source and header folders are the starting points.
        /// </summary>
        public void MergeIntoEditableProject(IProjectEditContext ectx, bool keepTree, bool bypassRootFilters = false)
        {
            var folders = bypassRootFilters ? new SourceAndHeaderFolders(ectx.RootFolder, ectx.RootFolder) : ectx.CategorizedFolders;
            DoMergeIntoEditableDirectoryRecursively(folders, keepTree);
        }

        /// <summary>
        /// The same merge into an edit of the plug-in project interfaces (BuildTarget3.BeginEdit),
        /// whose folders are also the folders of this namespace.
        /// </summary>
        public void MergeIntoEditableProject(VisualGDB.Interfaces.Plugins.IProjectEditContext ectx, bool keepTree, bool bypassRootFilters = false)
        {
            // The explicit casts require the plug-in root folder to also implement this
            // namespace's IProjectFolderEditContext, otherwise they throw InvalidCastException.
            var folders = bypassRootFilters ? new SourceAndHeaderFolders((IProjectFolderEditContext)ectx.RootFolder, (IProjectFolderEditContext)ectx.RootFolder) : ectx.CategorizedFolders;
            DoMergeIntoEditableDirectoryRecursively(folders, keepTree);
        }

        /// <summary>
        /// Files of this directory are added first, sources to the source folder and headers to the
        /// header folder, then each subdirectory is merged recursively.
        /// </summary>
        void DoMergeIntoEditableDirectoryRecursively(SourceAndHeaderFolders folders, bool keepTree)
        {
            foreach (var fi in SourceFiles)
                folders.Sources.AddFileByFullPath(fi.FSPath, fi.AdditionalConfiguration);
            foreach (var fi in HeaderFiles)
                folders.Headers.AddFileByFullPath(fi.FSPath, fi.AdditionalConfiguration);

            foreach (var dir in Subdirs)
            {
                SourceAndHeaderFolders subfolders = folders;
                // With keepTree every subdirectory gets a folder of its name in both trees, even
                // if it holds only one kind of file; without it, files from all depths land in the
                // same starting folders.
                if (keepTree)
                    subfolders = folders.MakeSubfolders(dir.ShortName);
                dir.DoMergeIntoEditableDirectoryRecursively(subfolders, keepTree);
            }
        }
    }
}
