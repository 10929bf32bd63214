using System;

/// <summary>
/// Edits the settings of one tracing driver (DebuggingDriver.CreateConfigurator): the page shows
/// its Presenter, loads the saved settings into Settings and saves Settings when SettingsChanged
/// marks the page modified.
/// </summary>
public abstract class DriverConfigurator
{
	/// <summary>
	/// An object of the driver's SettingsType; null gives the driver's defaults.
	/// </summary>
	public abstract object Settings { get; set; }

	/// <summary>
	/// The view of the settings shown on the page (a WPF element or an object with a data template).
	/// </summary>
	public abstract object Presenter { get; }

	public event EventHandler SettingsChanged;

	protected void OnSettingsChanged()
	{
		SettingsChanged?.Invoke(this, EventArgs.Empty);
	}
}
