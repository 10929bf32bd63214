using VisualGDB.Wizard.Toolchains;

/// <summary>
/// A source of toolchains that the toolchain manager offers (an installation kind that it can
/// find or import): a file of the installation that the user picks leads to its location, and the
/// location to the toolchain's definition.
/// </summary>
public interface IToolchainProvider
{
	/// <summary>
	/// The file kinds that the file dialog offers.
	/// </summary>
	string FileFilter { get; }

	/// <summary>
	/// The title of the file dialog.
	/// </summary>
	string InstallerMask { get; }

	/// <summary>
	/// The name of a toolchain whose definition gives none.
	/// </summary>
	string DefaultName { get; }

	/// <summary>
	/// The installation that the picked file belongs to.
	/// </summary>
	TextValue Analyze(string fileName);

	/// <summary>
	/// The definition of the toolchain at the location; null when none can be made.
	/// </summary>
	ToolchainDefinition Import(TextValue location);
}
