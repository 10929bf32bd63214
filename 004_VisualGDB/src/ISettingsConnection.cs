/// <summary>
/// An open project whose settings were changed in its settings file by a tool window: the
/// project reloads them and applies them at once.
/// </summary>
public interface ISettingsConnection
{
	void ReloadRemoteSettingsNow();
}
