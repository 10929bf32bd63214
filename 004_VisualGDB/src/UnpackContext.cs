/// <summary>
/// What a download's OnUnpacked handler is given: the download, whose files are now in its target
/// directory, and the progress of the installation.
/// </summary>
public class UnpackContext
{
	public readonly DownloadItem Item;
	public readonly ProgressContext Progress;

	public UnpackContext(DownloadItem item, ProgressContext progress)
	{
		Item = item;
		Progress = progress;
	}
}
