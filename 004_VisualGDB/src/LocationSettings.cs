/// <summary>
/// Where the ESP-IDF tools and SDK checkouts are kept, as the user's settings store them. A null
/// directory means the default location.
/// </summary>
public interface LocationSettings
{
	string BaseDirectory { get; }

	string CheckoutRootDirectory { get; }

	void UpdateDirectories(string toolsDirectory, string sdkRootDirectory);
}
