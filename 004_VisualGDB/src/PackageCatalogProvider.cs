using System;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.Packages.DownloadablePackageCatalog;

/// <summary>
/// Reads the package catalog from the location in the settings (Common.Other.PackageCatalogLocation:
/// a URL or a file path) and keeps a local copy of it, read when no refresh is asked for.
/// </summary>
internal static class PackageCatalogProvider
{
	public enum CatalogSource
	{
		Cached,
	}

	public static string GetFullLocalPath(bool create)
	{
		if (create)
			Directory.CreateDirectory(AppHost.DataDirectory);
		return Path.Combine(AppHost.DataDirectory, "PackageCatalog.xml");
	}

	/// <summary>
	/// The catalog; with refresh, fetched again from its location first. Without a location, an
	/// empty catalog.
	/// </summary>
	public static PackageList GetCatalog(bool refresh, CatalogSource source)
	{
		string location = AppHost.ActionRunner?.Settings?.Common?.Other?.PackageCatalogLocation;
		if (string.IsNullOrEmpty(location))
		{
			Diagnostics2.Log.Warning("No package catalog location is set (Common.Other.PackageCatalogLocation): the package catalog is empty");
			return new PackageList();
		}

		string localPath = GetFullLocalPath(true);
		if (refresh || !File.Exists(localPath))
		{
			string tempPath = localPath + ".tmp";
			if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && !uri.IsFile)
			{
				using (var client = AppHost.CreateWebClient())
					client.DownloadFile(uri, tempPath);
			}
			else
				File.Copy(uri?.LocalPath ?? location, tempPath, true);

			if (File.Exists(localPath))
				File.Delete(localPath);
			File.Move(tempPath, localPath);
		}

		return XmlTools.LoadObject<PackageList>(localPath, new Type[0]);
	}
}
