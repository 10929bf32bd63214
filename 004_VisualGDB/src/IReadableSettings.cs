/// <summary>
/// Named values kept in sections (the settings of a Vitis workspace's apps, a section an app).
/// </summary>
public interface IReadableSettings
{
	string GetValue(string section, string name);
}
