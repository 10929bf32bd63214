/// <summary>
/// The product edition as the add-in's licence code sees it (StartupProjectController reads it
/// first, AddIn.CheckActivation asks whether the edition skips activation). Plain stand-in: this
/// build knows no edition that is exempt from activation, and reading the edition sets nothing;
/// the features themselves are EditionChecker's and LicenseManager's.
/// </summary>
internal class lf2
{
	public static readonly lf2 r = new lf2();

	/// <summary>
	/// Whether the edition needs no activation: never in this build, so the activation checks run.
	/// </summary>
	public bool b()
	{
		return false;
	}

	/// <summary>
	/// Reads the edition at the package's start; there is no edition data here, so nothing changes.
	/// </summary>
	public void c1()
	{
	}
}
