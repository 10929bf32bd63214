/// <summary>
/// Features that are still being tried out: each is switched on or off by a DWORD value named after
/// it under the program's FeatureFlags registry key; without a value the caller's default holds.
/// </summary>
public static class FeatureFlags
{
	public enum Feature
	{
		BspReferenceEditing,
		DeviceTerminal,
		MbedUnitTests,
		SoftwareTracing,
	}

	public static bool IsEnabled(Feature feature, bool defaultValue)
	{
		using (var key = AppHost.OpenRegistryKey("FeatureFlags", false))
		{
			if (key?.GetValue(feature.ToString()) is int value)
				return value != 0;
			return defaultValue;
		}
	}
}
