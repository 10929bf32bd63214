namespace VisualGDB.Backend.IUP
{
	/// <summary>
	/// The package manager back end that a package list of the package manager window hands its
	/// downloads to; a list made outside the window (the project's repair checks) has none.
	/// </summary>
	public interface ITargetPackageManagerBackend
	{
	}
}
