using System.Xml;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// A FLASH patcher plug-in created for a session: its descriptor, the plug-in object, its
/// configuration from the descriptor and the project's patcher settings.
/// </summary>
class PatcherContext
{
	public readonly EmbeddedFLASHPatcher Descriptor;
	public readonly IFLASHPatcher Target;
	public readonly XmlElement Configuration;
	public readonly FLASHPatcherSettings Settings;
	/// <summary>
	/// The patcher is used to reset the target rather than to program it.
	/// </summary>
	public readonly bool ForReset;

	public PatcherContext(EmbeddedFLASHPatcher descriptor, IFLASHPatcher target, XmlElement configuration, FLASHPatcherSettings settings, bool forReset)
	{
		Descriptor = descriptor;
		Target = target;
		Configuration = configuration;
		Settings = settings;
		ForReset = forReset;
	}

	public string BaseDirectory => Descriptor.BaseDirectory;
}
