namespace VisualGDB.Backend.Subsystems.Build
{
    /// <summary>
    /// The build settings of an Android project that the IDE's own Android project type (.androidproj)
    /// builds: the settings file stands beside the project file, and the Android project is the
    /// project directory itself.
    /// </summary>
    public class MSAndroidBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// The .androidproj file, relative to the project directory.
        /// </summary>
        public string ProjectFileName;
    }
}
