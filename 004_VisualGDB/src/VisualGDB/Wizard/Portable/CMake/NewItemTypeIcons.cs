/*
 * Icon enum for new-item entries with a custom loader type; None is value zero.
 */
using MeldeTia.Settings;

namespace VisualGDB.Wizard.Portable.CMake
{
    [IconEnum("New Items", 24, CustomLoaderType = typeof(NewItemIconLoader))]
    public enum NewItemTypeIcons
    {
        None,
        Embedded,
        CMake,
        PicoSDK,
        Espressif
    }
}
