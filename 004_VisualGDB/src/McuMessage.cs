/// <summary>
/// An edit of an ESP-IDF project's device configuration: the project's sdkconfig with the values
/// the configuration pages changed, held in memory until the project's template provider
/// (McuCommandHandler) applies the edit.
/// </summary>
internal class McuMessage
{
	public readonly SdkConfigFile Configuration;

	public McuMessage(SdkConfigFile configuration)
	{
		Configuration = configuration;
	}

	/// <summary>
	/// Writes the changed values to the sdkconfig file.
	/// </summary>
	public void q()
	{
		Configuration.Regenerate();
	}
}
