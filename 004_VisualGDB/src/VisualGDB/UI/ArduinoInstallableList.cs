using VisualGDB.Backend.Arduino.ArduinoPackageTypes;

namespace VisualGDB.UI
{
    /// <summary>
    /// The Arduino items that an index offers for installing (board platforms, libraries), as the
    /// package and library lists show them.
    /// </summary>
    public static class ArduinoInstallableList
    {
        /// <summary>
        /// An item of such a list: its key (packager or author, name and version), its title, and
        /// whether the list holds a newer version of it.
        /// </summary>
        public interface InstallableItem
        {
            PackageKey Key { get; }
            string Title { get; }
            bool IsOldVersion { get; }
        }
    }
}
