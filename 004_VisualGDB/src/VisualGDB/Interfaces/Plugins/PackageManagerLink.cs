/*
 * Fixed filters and source categories for the package manager, plus a predicate over file
 * extensions.
 */
using BSPEngine;

namespace VisualGDB.Interfaces.Plugins
{
    public enum FixedPackageFilter
    {
        None,
        Updates,
        Toolchains,
        BSPs,
        EDPs,
        EFPs,
        TFPs,
        ArduinoLibraries,
        ArduinoPlatforms
    }

    public enum PackageSourceType
    {
        Installed,
        Available,
        Update,
        Log,
        VendorTools
    }
    
    /// <summary>
    /// Callers must pass the extension already lowercased, as the parameter name requires.
    /// </summary>
    public delegate bool ExtensionFilter(string lowercaseExtension);
}
