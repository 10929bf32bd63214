using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB.Backend.Packages;

static class ArduinoPackageInstaller
{
    public static int InstallPackages(IEnumerable<PackageDownload> packages)
    {
        string[] itemNames = packages.SelectMany(p => new string[] { "Downloading " + p.msg + "...", "Installing " + p.msg + "..." }).ToArray();

        using (ExtractionPathWarning eeSet = new ExtractionPathWarning())
        {
            return AppHost.ActionRunner.RunItemized<int>(new ItemizedAction<int>(rep => InstallEach(rep, packages, eeSet)), "Installing Arduino packages...", default(ErrorHandler), itemNames);
        }
    }

    public static int InstallEach(IItemizedProgressReporter rep, IEnumerable<PackageDownload> packages, ExtractionPathWarning eeSet)
    {
        int count = 0;
		bool wasDownloading = false;
		List<Exception> innnerExceptions = new List<Exception>();
        foreach (var p in packages)
        {
			try
			{
				wasDownloading = false;
	            PackageActionLogger.LogInstallation(p.packageId, p.downloadPath, PackageInstallationPhase.Starting);
            	string downloaded = PackageInstaller.DownloadFile(BSPEngine.URLWithParameters.FromSingleURL(p.url), 0L, null, 1, rep, null, null);
				wasDownloading = true;

                if (rep != null && rep.IsAborted)
                    throw new OperationCanceledException();

				try
				{
					Directory.CreateDirectory(p.downloadPath);

                    PackageInstaller.InstallPackageFile(downloaded, p.downloadPath, true, new ArchiveTools.ExtractionFilter(StreamWrappers.i), rep, null, new EventHandler<FileExtractEventArgs>(eeSet.OnFileExtracting));

					count++;
					if (rep != null)
						rep.ReportTaskCompletion(true);
				}
				finally
				{
					File.Delete(downloaded);
				}
            	PackageActionLogger.LogInstallation(p.packageId, p.downloadPath, PackageInstallationPhase.Completed);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to install an Arduino package");
				rep.AppendLogLine(ex.Message);
				innnerExceptions.Add(ex);
				rep.ReportTaskCompletion(false);
				if (!wasDownloading)
					rep.ReportTaskCompletion(false);
			}
		}

		if (innnerExceptions.Count > 0)
		{
			if (rep.IsAborted)
				throw new OperationCanceledException();
			else
				throw new PackageInstaller.PackageInstallationException(count, innnerExceptions);
		}

		return count;
    }

    public class ExtractionPathWarning : IDisposable
    {
        private List<string> skippedFiles = new List<string>();

        public void Dispose()
        {
            if (skippedFiles.Count > 0)
            {
                string fileList;
                if (skippedFiles.Count > 3)
                {
                    int remaining = skippedFiles.Count - 3;
                    fileList = string.Join("\r\n\t", skippedFiles.Take(3).ToArray()) + string.Format("\r\n\t({0}) more items", remaining);
                }
                else
                    fileList = string.Join("\r\n\t", skippedFiles.ToArray());

                Dialogs2.o("The following files could not be extracted because their path is too long:\r\n\t" + fileList + "\r\nIf you encounter build errors, consider changing the package directory to a shorter path, deleting and re-downloading all packages.");
            }
        }

        internal void OnFileExtracting(object sender, FileExtractEventArgs e)
        {
            skippedFiles.Add(e.c);
            e.a = true;
        }
    }
}
