/// <summary>
/// A project whose settings can be saved to its settings file: the CMake project stores its
/// item and per-target settings into its mode settings first.
/// </summary>
internal interface IProjectSettingsSaver
{
	void SaveSettingsTo(string fileName, bool flag);
}
