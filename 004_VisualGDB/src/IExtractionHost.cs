/*
 * Supplies an extractor with a downloader, thread limit, directory, exception logging and GUI
 * service, plus a hook that may replace a build command's environment array through ref.
 */
using System;

public interface IExtractionHost
{
	FileDownloader Downloader { get; }
	int DownloadThreadLimit { get; }
	string ExtractorDirectory { get; }
	void LogException(Exception exception, string context);
	void AdjustBuildCommandEnvironment(BuildCommand command, ref ZalmeZa.Commands.ModifiedEnvirionment.Record[] environment);
	Dravidor.GUI.Portable.Services.PortableGUIService GUIService { get; }
}
