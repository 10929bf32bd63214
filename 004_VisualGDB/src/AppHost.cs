using System;
using System.IO;
using System.Net;

/// <summary>
/// Where the program keeps its files, and the services that every part of it shares.
/// </summary>
public static class AppHost
{
	/// <summary>
	/// The folder of the program's own assemblies, ending with a separator.
	/// </summary>
	public static string InstallDirectory
	{
		get
		{
			var dir = Path.GetDirectoryName(typeof(AppHost).Assembly.Location);
			return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
		}
	}

	/// <summary>
	/// The machine's data folder for the program: downloaded SDKs, packs, toolchains and keys.
	/// </summary>
	public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB");

	/// <summary>
	/// The folder for data that the program can make again: device caches, exported presets.
	/// </summary>
	public static string CacheRoot => Path.Combine(DataDirectory, "Cache");

	/// <summary>
	/// A web client that goes through the system's proxy with the user's credentials.
	/// </summary>
	public static WebClient CreateWebClient()
	{
		var client = new WebClient();
		client.Proxy = WebRequest.GetSystemWebProxy();
		client.Proxy.Credentials = CredentialCache.DefaultCredentials;
		return client;
	}
}
