using System;

/// <summary>
/// A driver that carries the data of software tracing from the target to the debugger (the
/// Software Tracing page lists the drivers that AppHost.ActionRunner.DriverLoader finds for the
/// program and saves the chosen one's ID with its settings). Its settings are an XML-serializable
/// object of SettingsType, edited through the configurator it creates.
/// </summary>
public abstract class DebuggingDriver
{
	/// <summary>
	/// Saved as EmbeddedSoftwareTracingSettings.TracingDriverID.
	/// </summary>
	public abstract string ID { get; }

	public abstract string Name { get; }

	/// <summary>
	/// The type of the settings object saved as EmbeddedSoftwareTracingSettings.TracingDriverConfiguration.
	/// </summary>
	public abstract Type SettingsType { get; }

	/// <summary>
	/// Whether the driver can carry the traced data of this program (e.g. the program contains the
	/// buffer or channel the driver reads).
	/// </summary>
	public virtual bool IsCompatibleWith(ElfBase image) => true;

	/// <summary>
	/// The editor of the driver's settings for the device of the project; null when the driver has
	/// no settings.
	/// </summary>
	public abstract DriverConfigurator CreateConfigurator(ConfiguratorContext context);

	public override string ToString() => Name;
}
