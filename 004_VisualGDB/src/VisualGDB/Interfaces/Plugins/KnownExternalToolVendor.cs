/*
 * Vendors of external tools recognized by name; Unknown is the zero default.
 */
using Dravidor;
using VisualGDBExtensibility;
using BSPEngine;

namespace VisualGDB.Interfaces.Plugins
{
    public enum KnownExternalToolVendor
    {
        Unknown,
        Espressif,
        PicoSDK,
        NRFConnect
    }
}
