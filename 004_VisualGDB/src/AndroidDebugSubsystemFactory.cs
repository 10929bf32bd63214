/*
 * Creates the Android debug subsystem for a project whose debug settings are Android ones, and
 * registers under a fixed converter name that lists AndroidDebugSubsystemSettings as its only
 * supported type.
 */
using System;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;

internal class AndroidDebugSubsystemFactory : DebugSettings, IConverterInfo
{
    public DebugSubsystemBase CreateSubsystem(ProjectContext4 _callbacks, ISubsystem method, BuildSubsystemBase environmentSetup)
    {
        var androidSettings = _callbacks.Configuration.Debug as AndroidDebugSubsystemSettings;
        // Only Android debug settings can drive this session.
        if (androidSettings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof (AndroidDebugSubsystemSettings).Name);
        return new AndroidDebugSubsystem(_callbacks, androidSettings, method, environmentSetup);
    }

    public string Name => "com.visualgdb.debug.android";
    public Type[] SupportedTypes => new[] {typeof(AndroidDebugSubsystemSettings)};
    public Type ResultType => null;

    /// <summary>
    /// Ignores its argument and returns new default Android build settings on every call.
    /// </summary>
    public object Convert(object board)
    {
        return new AndroidBuildSubsystemSettings();
    }
}
