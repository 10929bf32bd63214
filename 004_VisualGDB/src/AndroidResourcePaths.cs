/*
 * Holds shared, read-only locators for the Android data files. Each is built from the same
 * two-part path: an "Android" folder plus an XML file name. The first two are typed as loadable
 * resources; the last two are plain paths.
 */
using System.Collections.Generic;
using ZalmeZa.Building;
using System.Windows.Forms;
using VisualGDBExtensibility;
using VisualGDB.Android;

public static class AndroidResourcePaths
{
    public static readonly XmlResource<AndroidEABIInfo[]> AndroidEabisResource = new XmlResource<AndroidEABIInfo[]>(new string[] { "Android", "AndroidEABIs.xml" });
    public static readonly SettingsResource<List<AndroidPlatformInfo>> AndroidPlatformsResource = new SettingsResource<List<AndroidPlatformInfo>>(new string[] { "Android", "AndroidPlatforms.xml" });
    public static readonly ResourcePath AndroidSystemLibrariesPath = new ResourcePath(new string[] { "Android", "AndroidSystemLibraries.xml" });
    public static readonly ResourcePath AndroidAbiPropertiesPath = new ResourcePath(new string[] { "Android", "AndroidABIProperties.xml" });
}
