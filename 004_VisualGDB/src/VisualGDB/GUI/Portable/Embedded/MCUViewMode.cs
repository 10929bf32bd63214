using VisualGDB.Utils;
using VisualGDBExtensibility;
using BSPEngine;
using BSPEngine.PropertyEntry.Enumerated;
using VisualGDB.GUI.Portable;

namespace VisualGDB.GUI.Portable.Embedded
{
    /// <summary>
    /// DevicesByName is the default (zero) view.
    /// </summary>
    public enum MCUViewMode {
        DevicesByName, DevicesByType, Favorites, Manual, SmartConfigurators
    }
}
