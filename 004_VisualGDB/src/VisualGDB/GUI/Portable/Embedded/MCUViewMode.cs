/*
 * Ways to browse MCUs: by name, by type, favorites, manual, or smart configurators.
 */
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDB.GUI.Portable;

namespace VisualGDB.GUI.Portable.Embedded
{
    public enum MCUViewMode {
        DevicesByName, DevicesByType, Favorites, Manual, SmartConfigurators
    }
}
