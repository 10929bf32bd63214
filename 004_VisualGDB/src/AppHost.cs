using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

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

	const string RegistryRoot = @"Software\Dravidor\VisualGDB";

	/// <summary>
	/// The program's key under HKEY_CURRENT_USER; a writable key is created if it is missing, a
	/// read-only one is null then.
	/// </summary>
	public static RegistryKey OpenRegistryKey(bool writable)
	{
		return writable ? Registry.CurrentUser.CreateSubKey(RegistryRoot) : Registry.CurrentUser.OpenSubKey(RegistryRoot, false);
	}

	public static RegistryKey OpenRegistryKey(string subkey, bool writable)
	{
		string path = RegistryRoot + "\\" + subkey;
		return writable ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path, false);
	}

	/// <summary>
	/// HKEY_LOCAL_MACHINE as 64-bit programs see it, also from a 32-bit process.
	/// </summary>
	public static RegistryKey GetLocalMachine64Key()
	{
		return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
	}
}
