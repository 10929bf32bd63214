using System.Collections.Generic;
using System.IO;

/// <summary>
/// Installs a single file (such as a Python requirements file) by downloading it to its place.
/// </summary>
public class RequirementsDownload : Asset
{
	readonly IExtractionHost _Host;
	readonly string _Url, _TargetFile;
	readonly ProgressItem _Stage;

	public RequirementsDownload(IExtractionHost host, string title, string url, string targetFile)
	{
		_Host = host;
		_Url = url;
		_TargetFile = targetFile;
		_Stage = new ProgressItem(title);
	}

	public override IEnumerable<ProgressItem> ProgressItems => new[] { _Stage };

	public override bool Installer(ProgressContext ctx)
	{
		return StageRunner.RunProcessingItem(_Stage, () =>
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_TargetFile));
			ctx.Log("Downloading " + _Url + "...");
			using (var client = _Host.Downloader.GetClient())
				client.DownloadFile(_Url, _TargetFile);
		});
	}
}
