namespace VisualGDB.Backend.IUP
{
	/// <summary>
	/// A package item that the user checks for installation; a checked item names the downloads
	/// that install it.
	/// </summary>
	public interface ICheckedPackage
	{
		bool Checked { get; set; }

		PackageDownload[] GetPackageActions();
	}
}
