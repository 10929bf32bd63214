/// <summary>
/// Internal contract that checks debug subsystem settings and returns a boolean verdict.
/// </summary>
internal interface IDebugSettingsValidator: DebugSettings, IConverterInfo
{
	bool Validate(VisualGDB.Backend.Subsystems.Debugging.DebugSubsystemSettingsBase debugSettings);
}
