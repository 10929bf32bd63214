/*
 * Models one discovered directory for a bindable list. It holds a raw path and two alternative
 * resolved paths, and a flag picks which path is shown and whether the entry can be checked.
 * Changing either path or the flag raises change notices for the derived properties.
 */
namespace GalleRio.IntelliSense
{
  using System.ComponentModel;

  public class DiscoveredDirEntry : INotifyPropertyChanged
  {
    bool _IsChecked = true;
    bool _UseSensePath = true;
    /// <summary>
    /// True only when the selected path is non-empty; with UseSensePath true and SenseDirPath null,
    /// this gives false.
    /// </summary>
    public bool IsEnabled => (_UseSensePath ? !string.IsNullOrEmpty(_SenseDirPath) : !string.IsNullOrEmpty(_BuildDirPath));
    /// <summary>
    /// Reads false while disabled, but the stored choice stays and returns once a path appears.
    /// </summary>
    public bool IsChecked { get { return _IsChecked && IsEnabled; } set { _IsChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked")); } }
    /// <summary>
    /// Falls back to RawPath only on null, not on an empty string, and shows "." as
    /// "$(ProjectDir)".
    /// </summary>
    public string DirPath => ((_UseSensePath ? _SenseDirPath : _BuildDirPath) ?? RawPath) switch { "." => "$(ProjectDir)", var v => v };

    public string RawPath;
    string _SenseDirPath;
    public string SenseDirPath { get => _SenseDirPath; set { _SenseDirPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DirPath")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked")); } }
    string _BuildDirPath;
    public string BuildDirPath { get => _BuildDirPath; set { _BuildDirPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DirPath")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked")); } }
    public bool UseSensePath
    {
      get => _UseSensePath;
      set
      {
        // Assigned before notifying, so handlers read the new values.
        _UseSensePath = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DirPath"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
