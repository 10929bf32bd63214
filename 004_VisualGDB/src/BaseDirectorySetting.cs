/// <summary>
/// Where a vendor tool manager's SDKs and tools are, as the user's settings store it; null means
/// the manager's default directory.
/// </summary>
public interface BaseDirectorySetting
{
	string BaseDirectory { get; set; }
}
