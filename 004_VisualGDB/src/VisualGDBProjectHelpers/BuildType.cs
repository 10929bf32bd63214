/*
 * Enumerates the build types, from local Win32 and remote Unix to fully custom.
 */
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
    public enum BuildType
    {
        LocalWin32,
        RemoteUnix,
        RemoteKEXT,
        Android,
        FullCustom
    }
}
