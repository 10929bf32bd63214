#region // using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;

#endregion

namespace GalleRio.CppEngine
{
    /// <summary> Settings for additional header file search. </summary>
    [Obfuscation(Exclude = true)]
    public class HeaderDiscoverySettings
    {
        /// <summary> Header discovery mode. </summary>
        public HeaderDiscoveryMode Mode;

        /// <summary> Whether to search in project directory. </summary>
        public bool SearchInProjectDir = true;
        /// <summary> Whether to search in source directories. </summary>
        public bool SearchInSourceDirs = true;
        /// <summary> Whether to search in subdirectories of include directories. </summary>
        public bool SearchInIncludeSubdirs = true;

        /// <summary> Directories explicitly passed to project configuration in addition to those specified in flags. </summary>
        public string[] ExtraSearchDirs;

        /// <summary> Directories never added when doing automatic subdirectory discovery. </summary>
        public string[] IgnoredDirs;

        /// <summary> Filenames of unresolvable headers to be ignored. </summary>
        public string[] IgnoredHeaders;

        /// <summary>
        /// Arrays are compared by content through ArraysEqual, not by reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as HeaderDiscoverySettings;
            return other != null &&
                Mode == other.Mode &&
                SearchInProjectDir == other.SearchInProjectDir &&
                SearchInSourceDirs == other.SearchInSourceDirs &&
                SearchInIncludeSubdirs == other.SearchInIncludeSubdirs &&
                CompilerFlagChunkForCodeSense.ArraysEqual(ExtraSearchDirs, other.ExtraSearchDirs) &&
                CompilerFlagChunkForCodeSense.ArraysEqual(IgnoredDirs, other.IgnoredDirs) &&
                CompilerFlagChunkForCodeSense.ArraysEqual(IgnoredHeaders, other.IgnoredHeaders);
        }

        public override int GetHashCode()
        {
            int hashCode = -610705686;
            hashCode = hashCode * -1521134295 + Mode.GetHashCode();
            hashCode = hashCode * -1521134295 + SearchInProjectDir.GetHashCode();
            hashCode = hashCode * -1521134295 + SearchInSourceDirs.GetHashCode();
            hashCode = hashCode * -1521134295 + SearchInIncludeSubdirs.GetHashCode();
            // Arrays contribute only their length, so settings that Equals treats as equal
            // by content also hash equally.
            hashCode = hashCode * -1521134295 + (ExtraSearchDirs?.Length ?? 0);
            hashCode = hashCode * -1521134295 + (IgnoredDirs?.Length ?? 0);
            hashCode = hashCode * -1521134295 + (IgnoredHeaders?.Length ?? 0);
            return hashCode;
        }
    }

    /// <summary> CodeSense configuration settable per project. </summary>
    [Obfuscation(Exclude = true)]
    public struct PerProjectCodeSenseSettings
    {
        /// <summary> If true, code sense errors in system headers are hidden. </summary>
        public bool HideErrorsInSystemHeaders;

        /// <summary> Whether to support lightweight reference analysis for this project. </summary>
        public bool SupportLightweightReferenceAnalysis;

        /// <summary> Additional header file search. </summary>
        public HeaderDiscoverySettings DiscoverySettings;

        /// <summary> Precompiled header used by IntelliSense only. </summary>
        public string IntelliSenseOnlyPCH;

        /// <summary> Code formatting engine to use, or null for the default one. </summary>
        public CppCodeFormattingEngine? FormattingEngine;

        /// <summary>
        /// Whether to search for .clang-format files.
        /// Enabled by default.
        /// </summary>
        public bool? CheckForClangFormatFiles;

        /// <summary> Full path to the .clang-format file to use, if non default. </summary>
        public string ExplicitClangFormatFile;

        /// <summary> Defines whether to show variable sizes. </summary>
        [XmlIgnore]
        public bool ShowVariableSizes;

        /// <summary>
        /// Shared default values. DiscoverySettings stays null, and FormattingEngine stays null,
        /// which means the default engine.
        /// </summary>
        public static PerProjectCodeSenseSettings Default = new PerProjectCodeSenseSettings()
        {
            HideErrorsInSystemHeaders = true,
            SupportLightweightReferenceAnalysis = true,
            CheckForClangFormatFiles = true
        };
    }

    /// <summary> Collection of source files. Bool "true" means "file is whitelisted", and "false" means "to exclude from project sources". </summary>
    public class SourceFileCollection : Dictionary<string, bool>, SourceFileSet
    {
        // ReSharper disable once UnusedMember.Global
        public SourceFileCollection() : base(StringComparer.InvariantCultureIgnoreCase) { }

        // The project's file set as the code-sense side reads it (ClangProjectManager compares the
        // files of a new configuration with its own set and takes their flags from here): the
        // path is the key, the flag its value.
        public SourceFileEntry[] EnumerateAllSourceFilesFromAnyThread()
        {
            lock (this)
                return this.Select(f => new SourceFileEntry(new ZalmeZa.Documents.DocumentPath(f.Key), f.Value)).ToArray();
        }

        public bool ContainsFile(ZalmeZa.Documents.DocumentPath path, out bool isValid)
        {
            lock (this)
                return TryGetValue(path.FullPath, out isValid);
        }

        public void AddFile(ZalmeZa.Documents.DocumentPath path, bool isValid)
        {
            lock (this)
                this[path.FullPath] = isValid;
        }

        public bool RemoveFile(ZalmeZa.Documents.DocumentPath path)
        {
            lock (this)
                return Remove(path.FullPath);
        }
    };

    /// <summary> Arguments for project configuration updating events. </summary>
    public class ConfigurationInvalidatedProjectArgs : EventArgs
    {
        /// <summary> Settings for the project. </summary>
        public CodeSenseProfile Profile;

        /// <summary> Contains names of all project sources, header files, and files to exclude from IntelliSense. </summary>
        public SourceFileCollection AllFiles;

        /// <summary> Action to perform for previously opened files. </summary>
        public ExistingFileReattachingMode ActionForPreviouslyOpenedFiles;

        /// <summary> If true, currently opened files should be reparsed. </summary>
        public bool ReparseOpenFiles;
    }
    #region Header search related
    /// <summary>
    /// Used to describe missing files discovered by the IntelliSense host.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class MissingHeaderFile
    {
        /// <summary> The file name as it is included, such as "alt/example.h" in #include "alt/example.h" or #include &lt;alt/example.h&gt; </summary>
        public string Name { get; }

        /// <summary> Full path the header file was resolved to, or null if it was not found. </summary>
        public string ResolvedPath { get; }

        /// <summary> Optional custom key provided by IntelliSense host to support additional scenarios. </summary>
        public readonly object Key;

        /// <summary> Where the file was included. </summary>
        public FileInclusionPoint InclusionPoint { get; }

        /// <summary> Constructs the object. </summary>
        public MissingHeaderFile(string name, string resolvedPath, FileInclusionPoint inclusionPoint, object key)
        {
            Name = name;
            Key = key;
            ResolvedPath = resolvedPath;
            InclusionPoint = inclusionPoint;
        }

        /// <summary>
        /// Only the include name is shown in lists.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary> A source location where a file was included. </summary>
        public class FileInclusionPoint
        {
            /// <summary> Name of the enclosing source file. </summary>
            public readonly string File;

            /// <summary> Line of the inclusion (zero based). </summary>
            public readonly int ZeroBasedLine;

            /// <summary> Constructs the point. </summary>
            public FileInclusionPoint(string file, int line)
            {
                File = file;
                ZeroBasedLine = line;
            }

            /// <summary>
            /// Shows just the file name after the last slash of either kind. A null File yields
            /// null.
            /// </summary>
            public override string ToString()
            {
                if (File == null) return null;
                int lastSlash = File.LastIndexOfAny(new[] { '\\', '/' });
                return lastSlash == -1 ? File : File.Substring(lastSlash + 1);
            }
        }

        /// <summary>
        /// Key is ignored in equality. GetHashCode is not overridden, so instances should not be
        /// used as hash keys by value.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as MissingHeaderFile;
            return o != null && Name == o.Name && ResolvedPath == o.ResolvedPath && InclusionPoint?.File == o.InclusionPoint?.File && InclusionPoint?.ZeroBasedLine == o.InclusionPoint?.ZeroBasedLine;
        }

        /// <summary>
        /// True when the resolved path is exactly dir plus the include name, ignoring case and
        /// slash style. For example, Name "alt/x.h" with ResolvedPath "C:\inc\alt\x.h" matches dir
        /// "C:/inc" but not "C:/inc/alt".
        /// </summary>
        public bool MatchesDirectory(string dir)
        {
            // A header that was never resolved cannot match any directory.
            if (ResolvedPath == null || Name == null) return false;

            string name = Name.Replace('\\', '/'), fullPath = ResolvedPath.Replace('\\', '/'), trimmedDir = dir.Replace('\\', '/').TrimEnd('/');
            if (!fullPath.EndsWith(name, StringComparison.InvariantCultureIgnoreCase)) return false;

            // Trailing separators are removed on both sides, so a dir passed with a
            // trailing slash still matches.
            string dirToResolved = fullPath.Substring(0, fullPath.Length - name.Length).TrimEnd(new[] { '\\', '/' });
            if (StringComparer.InvariantCultureIgnoreCase.Compare(dirToResolved, trimmedDir) != 0) return false;

            return true;
        }
    }

    /// <summary> Base class for discovered header items. </summary>
    [Obfuscation(Exclude = true)]
    public abstract class DiscoveredHeaderContainer : INotifyPropertyChanged
    {
        /// <summary> Whether this item is checked. </summary>
        private bool _IsChecked = true;
        /// <summary> If set to not null, we update item source in list box with new files to show. </summary>
        private string[] _DiscoveredFiles;
        /// <summary> Whether to show file list with clarification. </summary>
        private bool _ShowFileList;

        public abstract string Name { get; }
        public abstract string AlternateName { get; }

        /// <summary> If set to not null, we update item source in list box with new files to show. </summary>
        public string[] DiscoveredFiles
        {
            get { return _DiscoveredFiles; }
            set
            {
                // Notification is skipped only when both old and new are non-null and identical in
                // content. Any change to or from null always notifies.
                if (_DiscoveredFiles != null && value != null && _DiscoveredFiles.SequenceEqual(value)) return;
                _DiscoveredFiles = value;
                OnPropertyChanged(nameof(DiscoveredFiles));
            }
        }

        /// <summary> Whether to show file list with clarification. </summary>
        public bool ShowFileList
        {
            get { return _ShowFileList; }
            set
            {
                _ShowFileList = value;
                OnPropertyChanged(nameof(ShowFileList));
            }
        }

        /// <summary>
        /// Derived items may hide the cancel button. By default it is shown.
        /// </summary>
        public virtual bool ShowCancelButton => true;

        /// <summary> Defines whether this item is checked. </summary>
        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                _IsChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }


        /// <summary> A standard event to support "changed" notifications. </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> A standard method to make all attached bindings update. </summary>
        protected void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
    }

    /// <summary> Unresolved project or solution wide include path. </summary>
    [Obfuscation(Exclude = true)]
    public class DiscoveredIncludePath : DiscoveredHeaderContainer
    {
        /// <summary> Constructs the object. </summary>
        public DiscoveredIncludePath(AutoDiscoveredDirectory dir, string[] discoveredFiles)
        {
            Directory = dir;
            DiscoveredFiles = discoveredFiles;
        }

        /// <summary> The directory path, such as "C:/Projects/Shared/". </summary>
        public readonly AutoDiscoveredDirectory Directory;

        /// <summary>
        /// Name and AlternateName come from the directory. Directory must be non-null, or these
        /// throw.
        /// </summary>
        public override string Name => Directory.BuildPath;
        public override string AlternateName => Directory.OptionalSecondaryLocationHint;

        public override string ToString() => Directory.BuildPath;

        /// <summary> Compares this object to another, including the discovered files. </summary>
        public bool EqualsTo(DiscoveredIncludePath path)
        {
            // Null file lists count as empty, so null and an empty array compare equal.
            return path != null && Directory.Equals(path.Directory) && (DiscoveredFiles ?? new string[0]).SequenceEqual(path.DiscoveredFiles ?? new string[0]);
        }
    }

    /// <summary> Represents a list of missing files referenced by the current source. </summary>
    [Obfuscation(Exclude = true)]
    public class MissingHeaderFileList : INotifyPropertyChanged
    {
        /// <summary> Current list of missing files. </summary>
        public ObservableCollection<MissingHeaderFile> Files { get; } = new ObservableCollection<MissingHeaderFile>();

        /// <summary> Constructs the object. </summary>
        public MissingHeaderFileList()
        {
            // Any change to the collection refreshes both derived properties, since neither one
            // stores its own state.
            Files.CollectionChanged += (s, e) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Summary")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasUnresolvedFiles")); };
        }

        /// <summary> User descriptive text to be placed above the list. </summary>
        public string Summary
        {
            get
            {
                if (Files.Count == 0) return "No missing files";
                if (Files.Count == 1) return "1 header file referenced by the current source is missing:";
                return Files.Count + " header files referenced by the current source are missing:";
            }
        }

        /// <summary> Defines whether any reported missing file is not resolved to anything. </summary>
        public bool HasUnresolvedFiles => Files.FirstOrDefault(f => f.ResolvedPath == null) != null;

        /// <summary> A standard event to support "changed" notifications. </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> A standard method to make all attached bindings update. </summary>
        protected void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
    }

    /// <summary> Unified list of missing files and unresolved project-wide paths. </summary>
    [Obfuscation(Exclude = true)]
    public class DiscoveredHeaderDirectoryList : INotifyPropertyChanged
    {
        private DiscoveredHeaderContainer _SelectedEntry;

        public bool HasDirectories => Directories.Count > 0;

        public ObservableCollection<DiscoveredHeaderContainer> Directories { get; } = new ObservableCollection<DiscoveredHeaderContainer>();

        /// <summary> Constructs the object. </summary>
        public DiscoveredHeaderDirectoryList()
        {
            // HasDirectories is derived, so it is re-announced on every collection change.
            Directories.CollectionChanged += (s, e) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasDirectories)));
        }

        /// <summary> A standard event to support "changed" notifications. </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> A standard method to make all attached bindings update. </summary>
        protected void OnPropertyChanged(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

        /// <summary> Selected project directory. </summary>
        public DiscoveredHeaderContainer SelectedEntry
        {
            get { return _SelectedEntry; }
            set {
                _SelectedEntry = value;
                OnPropertyChanged(nameof(SelectedEntry));
            }
        }
    }

    /// <summary> Files to be included into project or source files. </summary>
    [Obfuscation(Exclude = true)]
    public struct PossibleIncludedFile
    {
        /// <summary> Fully qualified path name such as C:/Dir/example.h. </summary>
        public readonly string FullPath;

        /// <summary> Relative path without quotes, such as "Libraries/Example/example.h". </summary>
        public readonly string RelativePath;

        /// <summary> Argument for the #include directive, such as &lt;Libraries/Example/example.h&gt;. </summary>
        public string IncludeArgument => "<" + RelativePath + ">";

        /// <summary> Constructs a possible include file object. </summary>
        public PossibleIncludedFile(string fullPath, string relativePath)
        {
            FullPath = fullPath;
            RelativePath = relativePath;
        }

        public override string ToString() => RelativePath;
    }

    /// <summary> Header file to suggest adding for fixing errors. </summary>
    public struct SuggestedHeaderFile
    {
        /// <summary> The relative header file such as "Libraries/Example/example.h". </summary>
        public string Name;

        /// <summary> Fully qualified path such as C:/Dir/example.h. </summary>
        public string FullPath;

        public override string ToString() => Name;
    }

    /// <summary> Base class to implement a language extension. </summary>
    public abstract class DomainSpecificLanguageExtension
    {
        /// <summary> Extra headers recognized by an extension. </summary>
        public IExtraSuggestedHeaderProvider HeaderProvider;

        /// <summary> Arduino support. </summary>
        public class Arduino : DomainSpecificLanguageExtension
        {
            /// <summary> Path to the main sketch. </summary>
            public string MainSketchPath;

            /// <summary> Name of the macro defined in a project to denote that we really generate IntelliSense prototype. </summary>
            public string PrototypeMacroName;
        }
    }

    /// <summary> Tracks IntelliSense setup progress and reports it with throttled UI updates. </summary>
    [Obfuscation(Exclude = true)]
    public class IntelliSenseSetupProgressObject : INotifyPropertyChanged, ITopSourceBarModel, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> If set to true, setup process will be aborted. </summary>
        public bool IsAborted { get; private set; }

        /// <summary> Text to show as header above progress bar. </summary>
        public string ProgressText { get; private set; }

        /// <summary> Progress bar value (between 0 and 1). If less than zero, progress bar is hidden. </summary>
        public double ProgressValue { get; private set; }

        /// <summary>
        /// Minimum interval between UI notifications. Faster updates are coalesced into one timer
        /// tick.
        /// </summary>
        private const int RefreshPeriod = 100; //in ms
        /// <summary>
        /// The timer is bound to the dispatcher of the thread that constructs this object, normally
        /// the UI thread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _Timer = new System.Windows.Threading.DispatcherTimer();
	    private readonly DateTime _CreationTime = DateTime.Now;

	    public double MillisecondsSinceStart => (DateTime.Now - _CreationTime).TotalMilliseconds;

        public IntelliSenseSetupProgressObject()
        {
            _Timer.Interval = TimeSpan.FromMilliseconds(RefreshPeriod);
            _Timer.Tick += _Timer_Tick;
        }

        /// <summary>
        /// Runs on the dispatcher thread. If an immediate refresh happened within the period, the
        /// tick is skipped and the timer stays enabled to try again later.
        /// </summary>
        private void _Timer_Tick(object sender, EventArgs e)
        {
            if ((DateTime.Now - _LastProgressUpdateTime).TotalMilliseconds < RefreshPeriod)
                return;  //update apparently happened, no need for a timer update

            _Timer.IsEnabled = false;
            _DelayedRefreshPending = false;
            RaiseUpdateEvents();
        }

        //time of the last progress update, used to control whether we need immediate update of the UI or not in UpdateProgress method
        private DateTime _LastProgressUpdateTime;

        //whether a delayed refresh via the timer is pending
        private bool _DelayedRefreshPending;
        public System.Windows.Visibility ProgressBarVisibility => (ProgressValue < 0) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary> Updates setup progress time and progress bar. Throws OperationCanceledException if process is cancelled by user. </summary>
        public void UpdateProgress(string text, double progress = -1)
        {
            // Cancellation surfaces to the worker as an exception on its next progress report.
            if (IsAborted) throw new OperationCanceledException();

            ProgressText = text;
            // A negative progress value hides the bar through ProgressBarVisibility. The default
            // of -1 means text only.
            ProgressValue = progress;

            // Within 100 ms of the last immediate refresh, the new values are stored but not
            // announced. A single pending timer flush then publishes the latest values.
            if ((DateTime.Now - _LastProgressUpdateTime).TotalMilliseconds < RefreshPeriod)
            {
                if (!_DelayedRefreshPending)
                {
                    _DelayedRefreshPending = true;
                    // The timer is enabled through its dispatcher because UpdateProgress may run
                    // on a background thread.
                    _Timer.Dispatcher.BeginInvoke(new Action(() => { _Timer.IsEnabled = true; }));
                }
                return;
            }

            // Only immediate refreshes move this timestamp. Timer flushes do not.
            _LastProgressUpdateTime = DateTime.Now;
            RaiseUpdateEvents();
        }

        private void RaiseUpdateEvents()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressValue)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressBarVisibility)));
        }

        /// <summary> Called when user cancels background operation by clicking the button in the top bar. </summary>
        public void Cancel() => IsAborted = true;

        /// <summary> Does nothing. </summary>
        public void DoPeriodicUpdates() { }

        /// <summary> Disposes the object. </summary>
        public void Dispose()
        {
        }
    }
    #endregion

    /// <summary> A simple button model. </summary>
    public class SimpleTopBarButton : ITopBarButton
    {
        private Action _Action;

        public SimpleTopBarButton(string text, Action action)
        {
            Text = text;
            _Action = action;
        }

        public string Text { get; }
        /// <summary>
        /// A null action makes the click do nothing.
        /// </summary>
        public void HandleClick() => _Action?.Invoke();
    }
}
