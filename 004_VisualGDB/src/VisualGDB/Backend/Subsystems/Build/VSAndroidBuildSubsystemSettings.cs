namespace VisualGDB.Backend.Subsystems.Build
{
    /// <summary>
    /// The build settings of an Android project kept in a subdirectory of an IDE project (the
    /// directory named by the Android integration settings) and built with the NDK.
    /// </summary>
    public class VSAndroidBuildSubsystemSettings : AndroidNDKSettingsBase
    {
    }
}
