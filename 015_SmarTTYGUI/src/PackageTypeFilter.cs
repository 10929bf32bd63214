namespace SmarTTY.GUI
{
	/// <summary>
	/// Package list filter; each value carries its display text.
	/// </summary>
	public enum PackageTypeFilter
	{
		[WordsSource("All")]
		All,

		[WordsSource("Installed packages")]
		Installed,

		[WordsSource("Updates")]
		Updates
	}
}
