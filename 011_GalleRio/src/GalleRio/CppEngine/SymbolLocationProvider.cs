/*
 * Holds the data types passed between project providers and the code sense engine. These are the
 * per-project profile with default and per-file compiler flags, the results of header directory
 * discovery, bindable models for status displays, and theme colors. Several profile fields are
 * marked XmlIgnore, so XmlSerializer stores the public fields and leaves those run-time-only
 * values empty after reading. Models implementing INotifyPropertyChanged must raise it for WPF
 * bindings to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
  /// <summary>
  /// Public fields form the stored layout, so renaming or removing one changes which XML element
  /// fills it.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class CodeSenseProfile
  {
    public string ConfigurationAndPlatform;
    /// <summary>
    /// Flags for C mode shared by all files; DefaultCXXFLAGS is the C++ counterpart.
    /// </summary>
    public CompilerFlagChunkForCodeSense DefaultCFLAGS;
    /// <summary>
    /// CFLAGS for C++ mode that are common for al files.
    /// </summary>
    public CompilerFlagChunkForCodeSense DefaultCXXFLAGS;

    /// <summary>
    /// Pairs a project-relative path with its own argument list. Using CompilerFlagsForCodeSense
    /// lets an override be a sequence of chunks rather than one flat list.
    /// </summary>
    public class PerFileConfiguration
    {
      public string FilePathRelativeToProject;
      public CompilerFlagsForCodeSense CompilerArgumentsOverride;
    }

    /// <summary>
    /// Per-file overrides that are needed on top of the DefaultCFLAGS and DefaultCXXFLAGS.
    /// Null or missing items default to the main configuration.
    /// </summary>
    public PerFileConfiguration[] PerFileConfigurations;

    /// <summary>
    /// Time when the profile was retrieved from project file.
    /// </summary>
    public DateTime Timestamp;

    /// <summary>
    /// List of other files (headers or sources) files that should cause this configuration to become invalid.
    /// </summary>
    public string[] DependenciesRelativeToProject;

    public string[] ExternalSourceSetFiles;

    /// <summary>
    /// Not serialized, so it is null after the profile is read back from XML until the producer
    /// sets it again.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string ProviderSpecificTag;

    public string[] SystemTUDirectoryPrefixes;

    /// <summary>
    /// Starts as the default settings, so a profile built in code, or read from XML without this
    /// element, still has settings.
    /// </summary>
    public PerProjectCodeSenseSettings Settings = PerProjectCodeSenseSettings.Default;

    /// <summary>
    /// Not serialized; it is null after deserialization until it is assigned again.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string ProjectPath;

    /// <summary>
    /// Defaults to true, so profiles that omit this element are treated as VC++-based.
    /// </summary>
    public bool IsVCPPBased = true;

    public bool AttachToMSBuildProperties;
    public bool SuppressTaskScanning;

    public string PackedDatabaseURL;

    public enum SpecialProjectType
    {
      Normal, KernelRelease
    }

    /// <summary>
    /// Defaults to Normal, the first enum value.
    /// </summary>
    public SpecialProjectType Type;

    /// <summary>
    /// We need to keep the last used archive/data block to prevent it from being GC-ed while allocated by native cache. This object is not serialized.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public CodeSenseDataBlock RawDataBlock;

    public string[] DownloadablePackageRoots;

    /// <summary>
    /// Directories outside the project whose sources are scanned for coded tracepoints (full paths).
    /// </summary>
    public string[] AdditionalCodedTracepointDirectories;

    public bool SuppressClangMacros;

    /// <summary>
    /// The project's BSP and primary target (ProjectCodeSense.ProjectType).
    /// </summary>
    public ProjectTypeSummary TypeSummary;

    public string[] WellKnownIncludeDirectories;

    [Serializable]
    public class CodeSenseDataBlock
    {
      public byte[] Data;
      public byte[] StringTable;
      public byte[] ArgumentTable;
    }
  }

  ///<summary>
  /// Discovered directory information
  ///</summary>
  public struct AutoDiscoveredDirectory
  {
    /// <summary>
    /// Takes all five values at construction. Every field is readonly, so a discovered directory
    /// can only be replaced as a whole, never edited.
    /// </summary>
    public AutoDiscoveredDirectory(AutoDiscoveredDirectoryType type, string originalDirectory, string intelliSensePath, string buildPath, string locationHint)
    {
      Type = type;
      OriginalDirectory = originalDirectory;
      IntelliSensePath = intelliSensePath;
      BuildPath = buildPath;
      OptionalSecondaryLocationHint = locationHint;
    }

    public readonly AutoDiscoveredDirectoryType Type;

    /// <summary>
    /// Directory before the discovery was run. This is platform-specific.
    /// </summary>
    public readonly string OriginalDirectory;

    /// <summary>
    /// Discovered directory for IntelliSense, for example c:\Program Files\IXVIRO32Cube\1.20.2\usr\include or /home/xyz/openmv/micropython/ixviro32.
    /// </summary>
    public readonly string IntelliSensePath;

    /// <summary>
    /// Discovered directory for the build, for example C:/Users/User/AppData/Local/VisualGDB/EmbeddedBSPs/arm-eabi/com.dravidor.arm.ixviro32/IXVIRO32Cube_FW_F2_V1.12.1/IXVIRO32CubeF2/Drivers/CMSIS/Device/ST/IXVIRO32F2xx/Include or /000/000/../../openmv/micropython/ixviro32 where 000/000 is a mapped network folder.
    /// </summary>
    public readonly string BuildPath;

    public readonly string OptionalSecondaryLocationHint;

    /// <summary>
    /// Returns the default struct text, which is the type's full name, not any of the paths.
    /// </summary>
    public override string ToString()
    {
      return base.ToString();
    }
  }

  /// <summary>
  /// Each case is a nested subclass, so consumers tell them apart by runtime type. The cases are
  /// IntelliSense only, build and IntelliSense, a specific target, or an error with a message.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public abstract class DiscoveredHeaderDirectoryAddContext
  {
    public class IntelliSense : DiscoveredHeaderDirectoryAddContext { }
    /// <summary>
    /// Derives from IntelliSense, so an "is IntelliSense" test also matches this case. Test for
    /// BuildAndIntelliSense first when the two must be told apart.
    /// </summary>
    public class BuildAndIntelliSense : IntelliSense { }
    /// <summary>
    /// Carries the target kind, all candidate targets and the chosen one. Only SelectedTarget is
    /// settable, so the choice can change while the array reference and the kind stay fixed.
    /// </summary>
    public class SpecificTarget : DiscoveredHeaderDirectoryAddContext
    {
      public SpecificTarget(TargetType type, object[] allTargets, object selectedTarget)
      {
        this.Type = type;
        this.AllTargets = allTargets;
        this.SelectedTarget = selectedTarget;
      }

      public TargetType Type { get; }
      public object[] AllTargets { get; }
      public object SelectedTarget { get; set; }
    }

    public enum TargetType
    {
      CMake,
      ESPIDF,
      Xilinx,
    };

    /// <summary>
    /// Failure is reported through the same result type as successful discoveries, with the message
    /// as its only data.
    /// </summary>
    public class Error : DiscoveredHeaderDirectoryAddContext
    {
      public Error(string message) { this.Message = message; }
      public string Message { get; }
    }
  }

  /// <summary>
  /// Immutable after construction: button text, summary text and the discovered items are set once
  /// and exposed read-only.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class DiscoveredRemoteFilesSummary
  {
    public DiscoveredRemoteFilesSummary(string commitButtonText, string summaryText, DiscoveredHeaderContainer[] discoveredItems)
    {
      this.CommitButtonText = commitButtonText;
      this.SummaryText = summaryText;
      this.DiscoveredItems = discoveredItems;
    }
    public string CommitButtonText { get; }
    public string SummaryText { get; }

    public DiscoveredHeaderContainer[] DiscoveredItems { get; }
  }

  /// <summary>
  /// Each property setter stores the value and then raises PropertyChanged with that property's
  /// name, so bound controls refresh. ButtonClickAction is a plain field and raises nothing when it
  /// is replaced.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class RemoteFileLocatorHint : System.ComponentModel.INotifyPropertyChanged
  {
    private string _Text;
    private bool _ShowProgressBar;
    private string _ButtonText;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
      // Copies the event to a local first, so a handler removed between the null check and the
      // call cannot cause a null invocation.
      System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
        handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    public string Text
    {
      get { return _Text; }
      // Raises the event even when the new value equals the old one, so every assignment triggers
      // a refresh.
      set { _Text = value; OnPropertyChanged(nameof(Text)); }
    }

    public bool ShowProgressBar
    {
      get { return _ShowProgressBar; }
      set { _ShowProgressBar = value; OnPropertyChanged(nameof(ShowProgressBar)); }
    }

    public string ButtonText
    {
      get { return _ButtonText; }
      set { _ButtonText = value; OnPropertyChanged(nameof(ButtonText)); }
    }

    public Action ButtonClickAction;
  }

  public class BackgroundRepairCompleteEventArgs : EventArgs
  {
    public bool ReattachToProject;
  }

  /// <summary>
  /// A discovered item that proposes a configuration change as a list of name/value details.
  /// Subclasses decide in IsMatch whether another suggestion is the same change.
  /// </summary>
  public abstract class SuggestedConfigurationChange : DiscoveredHeaderContainer
  {
    public SuggestedConfigurationChange (string name, Detail[] details)
    {
      this.Name = name;
      this.Details = details;
    }
    public override string Name { get; }

    /// <summary>
    /// Getter-only and never assigned here, so it is null unless a subclass overrides it.
    /// </summary>
    public override string AlternateName { get; }

    public Detail[] Details { get; }

    public struct Detail
    {
      public string Name { get; set; }
      public string Value { get; set; }
      public bool IsBoolean { get; set; }
      public bool BooleanValue { get; set; }
    }

    public abstract bool IsMatch(SuggestedConfigurationChange change);
  }

  /// <summary>
  /// Two kinds of fix are defined: Include carries only a relative path, while Custom carries
  /// display text and an action to run.
  /// </summary>
  public abstract class MissingSymbolFix
  {
    public class Include : MissingSymbolFix
    {
      public readonly string RelativePath;
      public Include(string relativePath) { RelativePath = relativePath; }
    }

    public class Custom: MissingSymbolFix
    {
      public Action FixAction;
      public string Text;
    }
  }

  /// <summary>
  /// Holds one project's flags and file list. AllFiles keeps every file, Files filters them by the
  /// status object's Filter, and ShowFlagsCommand passes CFLAGS or CXXFLAGS to the displayer.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public class ProjectSnapshot : System.ComponentModel.INotifyPropertyChanged
  {
    public string ConfigurationAndPlatform { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public struct FileSnapshot
    {
      public string FullPath { get; set; }
      /// <summary>
      /// Returns "???" for a null or empty path, so a list never shows a blank name.
      /// </summary>
      public string ShortName { get { if (string.IsNullOrEmpty(FullPath)) return "???"; else return System.IO.Path.GetFileName(FullPath); } }
      public string[] ArgsOverride { get; set; }
      /// <summary>
      /// A null override shows as "(default)". Otherwise the arguments are joined with single
      /// spaces; for example, [-O2, -DX] gives "-O2 -DX".
      /// </summary>
      public string OverriddenArgs { get { return ArgsOverride == null ? "(default)" : (String.Join(" ", ArgsOverride)); } }

      public bool IncludedInBuild { get; set; }
    }

    // Not filterable.
    public readonly List<FileSnapshot> AllFiles = new List<FileSnapshot>();

    // Filtered.
    public IEnumerable<FileSnapshot> Files { get { return AllFiles.Where((f => string.IsNullOrEmpty(_Status.Filter) || f.ShortName.IndexOf(_Status.Filter, System.StringComparison.InvariantCultureIgnoreCase) != -1));  } }

    public string FullPath { get; set; }

    /// <summary>
    /// Files is recomputed on every read, so after AllFiles or the filter changes, this must be
    /// called for bindings to re-read it. It raises PropertyChanged for Files only.
    /// </summary>
    public void RaiseFilesChangedEvent()
    {
      var ev = PropertyChanged;
      if (ev != null)
        ev(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Files)));
    }

    /// <summary>
    /// Appends the configuration in parentheses; for example, /p/app.vcxproj with "Debug|Win32"
    /// gives "app.vcxproj (Debug|Win32)".
    /// </summary>
    public string ShortName
    {
      get
      {
        if (string.IsNullOrEmpty(FullPath))
          return "???";
        else
          return System.IO.Path.GetFileName(FullPath) + " (" + ConfigurationAndPlatform + ")";
      }
    }

    /// <summary>
    /// A null flag array joins to an empty string rather than throwing.
    /// </summary>
    public string AllCFLAGS => string.Join(" ", CFLAGS ?? new string[0]);
    public string AllCXXFLAGS => string.Join(" ", CXXFLAGS ?? new string[0]);

    /// <summary>
    /// Kept out of XML. It is getter-only and set only by the two-argument constructor, so it is
    /// null on instances made by the parameterless one.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public System.Windows.Input.ICommand ShowFlagsCommand { get; }

    public string[] CFLAGS;
    public string[] CXXFLAGS;

    private IObservableLanguageServiceStatus _Status;
    private ICFLAGSDisplayer _Displayer;

    private class ShowFlagsCommandImpl : System.Windows.Input.ICommand
    {
      ProjectSnapshot _Snapshot;
      public ShowFlagsCommandImpl(ProjectSnapshot projectSnapshot) { this._Snapshot = projectSnapshot; }
      #pragma warning disable
      public event EventHandler CanExecuteChanged;
      #pragma warning restore
      public bool CanExecute(object parameter) { return true; }

      /// <summary>
      /// A parameter whose text is exactly "CXXFlags" shows CXXFLAGS; anything else, including
      /// null, shows CFLAGS.
      /// </summary>
      public void Execute(object parameter)
      {
        string[] flags;
        switch(parameter?.ToString())
        {
          case "CXXFlags": flags = _Snapshot.CXXFLAGS; break;
          default: flags = _Snapshot.CFLAGS; break;
        }
        // Does nothing when no displayer was supplied.
        _Snapshot?._Displayer?.DisplayFlags(flags);
      }
    }

    /// <summary>
    /// Only this constructor sets _Status and _Displayer. Reading Files uses _Status.Filter, so
    /// filtering needs an instance made here.
    /// </summary>
    public ProjectSnapshot(IObservableLanguageServiceStatus status, ICFLAGSDisplayer displayer)
    {
      this._Status = status;
      this._Displayer = displayer;
      ShowFlagsCommand = new ShowFlagsCommandImpl(this);
    }

    //This one is used for serialization
    public ProjectSnapshot()
    {
    }
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  /// <summary>
  /// Snapshot of a list of remote or local files and directories at a specific point in time
  /// </summary>
  public struct CachedDirectorySnapshot
  {
    public string Path { get; set; }

    public struct CachedFileSnapsnot
    {
      public string Name { get; set; }
      public long Size { get; set; }
      public bool IsFolder { get; set; }
      public DateTime LastUpdateTime { get; set; }

      public string TimestampLine => "(modified " + LastUpdateTime.ToString("yyyy-MM-dd HH:mm:ss") + ")";
    }

    public CachedFileSnapsnot[] Files { get; set; }

    public DateTime LastUpdateTime;

    /// <summary>
    /// Shows only the time of day, so fetches made on different days look alike.
    /// </summary>
    public string Summary => "(fetched at " + LastUpdateTime.ToString("HH:mm:ss") + ")";
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public struct RemoteFSServerStatisticalMetric
  {
    public string Key { get; set; }
    public string Value { get; set; }
    public RemoteFSServerStatisticalMetric(string key, string value)
    {
      this.Key = key;
      this.Value = value;
    }

    /// <summary>
    /// Under a minute gives whole seconds; otherwise it gives whole minutes and two-digit seconds.
    /// A 45.7 s gap gives "45 second(s) ago", 125 s gives "2:05 ago", and 3700 s gives "61:40 ago".
    /// It compares against local Now, so a later time gives a negative second count.
    /// </summary>
    public static string FormatTime(DateTime lastOperation)
    {
      var difference = DateTime.Now - lastOperation;
      if (difference.TotalSeconds < 60)
        return string.Format("{0} second(s) ago", (int)difference.TotalSeconds);
      return string.Format("{0}:{1:D2} ago", (int)difference.TotalMinutes, difference.Seconds);
    }

    /// <summary>
    /// Returns the bare count when the count is zero or no time is known (MinValue); for example,
    /// (3, MinValue) gives "3". Otherwise the result looks like "3 (last one 10 second(s) ago)".
    /// </summary>
    public static string FormatCountAndTime(int TotalCount, DateTime lastOperation)
    {
      if (lastOperation == DateTime.MinValue || TotalCount == 0)
        return TotalCount.ToString();

      return string.Format("{0} (last one {1})", TotalCount, FormatTime(lastOperation));
    }
  }

  public struct CodeVisualSettings
  {
    public System.Drawing.Color TextEditorBackground;
    public System.Drawing.Color NormalText;
    public System.Drawing.Color Keyword;
    public System.Drawing.Color String;
    public System.Drawing.Color Comment;
    public System.Drawing.Color SelectionBackground;
    public System.Drawing.Color SelectionForeground;
    public System.Drawing.Color Link;
    public System.Drawing.Color Grid;
    public System.Drawing.Color ControlBackground;
    public System.Drawing.Color ComboBoxText;
    public System.Drawing.Color ComboBoxBackground;
    public System.Drawing.Color ComboBoxBorder;
    public System.Drawing.Color ComboBoxMouseDownBackground;
    public System.Drawing.Color ComboBoxMouseDownBorder;
    public System.Drawing.Color ComboBoxMouseOverBackground;
    public System.Drawing.Color ComboBoxMouseOverBorder;
    public System.Drawing.Color ComboBoxGlyph;
    public System.Drawing.Color ComboBoxMouseOverGlyph;
    public System.Drawing.Color ToolWindowText;
    public System.Drawing.Color ToolWindowBackground;
    public System.Drawing.Color AdvancedListItemSelectionBackground;
    public System.Drawing.Color AdvancedListItemBackground;
    public System.Drawing.Color AdvancedListItemForeground;
    public System.Drawing.Font CommandWindowFont;

    /// <summary>
    /// Averages the glyph's R, G and B and scales the result to 0..1. A value above 0.5 means a
    /// light glyph and so a dark theme; for example, RGB(200,200,200) gives 0.78, which counts as
    /// dark.
    /// </summary>
    public bool IsDarkTheme { get { return (ComboBoxGlyph.R + ComboBoxGlyph.G + ComboBoxGlyph.B) / 3.0 / 255.0 > 0.5; } }
  }

  /// <summary>
  /// Holds WPF brushes, unlike the System.Drawing colors used in CodeVisualSettings.
  /// </summary>
  public struct ColorPair
  {
    public System.Windows.Media.Brush Foreground { get; set; }
    public System.Windows.Media.Brush Background { get; set; }
  }

  public struct MemoryVisualSettings
  {
    public ColorPair Address { get; set; }
    public ColorPair Data { get; set; }
    public ColorPair ChangedData { get; set; }
    public ColorPair UnreadableData { get; set; }
    public ColorPair Selection { get; set; }
    public System.Windows.Media.Typeface Font { get; set; }
    public double FontSize { get; set; }
  }
}
