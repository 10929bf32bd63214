using System;

namespace BSPEngine
{
	/// <summary>
	/// Names the types of the settings objects that a debug method's configurator produces, so the
	/// host can serialize them.
	/// </summary>
	public interface ICustomSettingsTypeProvider
	{
		Type[] SettingsObjectTypes { get; }
	}
}
