using System;

namespace BSPEngine
{
	/// <summary>
	/// The settings editor of a debug method: its control, the settings object it edits, and the
	/// checks the host runs before saving or after a failed stub start.
	/// </summary>
	public interface ICustomDebugMethodConfigurator
	{
		object Control { get; }
		object Configuration { get; }
		/// <summary>
		/// May be null when the configuration is a plain dictionary.
		/// </summary>
		ICustomSettingsTypeProvider TypeProvider { get; }
		bool SupportsLiveVariables { get; }

		event EventHandler SettingsChanged;

		/// <summary>
		/// <paramref name="context"/> is the probe the settings are for, or null.
		/// </summary>
		void SetConfiguration(object configuration, KnownInterfaceInstance context);
		/// <summary>
		/// Returns true when the settings were changed so that starting the stub again may work.
		/// </summary>
		bool TryFixSettingsFromStubError(IGDBStubInstance stub);
		/// <summary>
		/// Null when the settings are valid; otherwise the message to show.
		/// </summary>
		string ValidateSettings();
	}
}
