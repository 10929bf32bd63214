public static partial class AppHost
{
	/// <summary>
	/// The multi-connection downloader of packages and tools.
	/// </summary>
	public static readonly FileDownloader Downloader = new FileDownloader();
}
