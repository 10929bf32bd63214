using System;
using System.IO;
using System.Linq;

/// <summary>
/// Finds the debug servers that come with the Android tools for the launcher (AndroidLauncher):
/// the lldb-server binaries, one per ABI folder, of the newest LLDB package of the SDK
/// (lldb/VERSION/android) or, failing that, of the NDK's clang (toolchains/llvm/prebuilt/HOST/
/// lib64/clang/VERSION/lib/linux), and copies them next to the project's native libraries.
/// </summary>
internal static class NdkLocator
{
	/// <summary>
	/// The directory that holds one folder per ABI with lldb-server in it; null, with the reason in
	/// error, when neither the SDK nor the NDK has one.
	/// </summary>
	public static string LocateLldbServerDirectory(out string error)
	{
		error = null;
		var tools = AppHost.ActionRunner.Settings.Android.Tools;
		try
		{
			string sdkLldb = string.IsNullOrEmpty(tools.SDKPath) ? null : Path.Combine(tools.SDKPath, "lldb");
			if (sdkLldb != null && Directory.Exists(sdkLldb))
			{
				string newest = Directory.GetDirectories(sdkLldb).Select(d => Path.Combine(d, "android")).Where(Directory.Exists)
					.OrderByDescending(d => Path.GetFileName(Path.GetDirectoryName(d)), new VersionComparer(false)).FirstOrDefault();
				if (newest != null)
					return newest;
			}

			string ndkPrebuilt = string.IsNullOrEmpty(tools.NDKPath) ? null : Path.Combine(tools.NDKPath, "toolchains", "llvm", "prebuilt");
			if (ndkPrebuilt != null && Directory.Exists(ndkPrebuilt))
			{
				foreach (string host in Directory.GetDirectories(ndkPrebuilt))
				{
					string clang = Path.Combine(host, "lib64", "clang");
					if (!Directory.Exists(clang))
						continue;
					string newest = Directory.GetDirectories(clang).Select(d => Path.Combine(d, "lib", "linux")).Where(Directory.Exists)
						.OrderByDescending(d => Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(d))), new VersionComparer(false)).FirstOrDefault();
					if (newest != null)
						return newest;
				}
			}
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return null;
		}

		error = "Cannot find lldb-server. Please install the LLDB package via the Android SDK manager or use an NDK that includes it.";
		return null;
	}

	/// <summary>
	/// For each ABI folder under targetRoot (libs/armeabi-v7a, libs/x86, ...), copies sourceName
	/// of the matching prebuilt folder under sourceRoot (in its subdirectory, if any) there as
	/// targetName, unless an up-to-date copy is there already. ABIs with no prebuilt binary are
	/// skipped; log gets a line for each copy.
	/// </summary>
	public static void CopyPrebuiltBinaries(string targetRoot, string sourceRoot, string sourceName, string targetName, string subdirectory, Action<string> log)
	{
		if (!Directory.Exists(targetRoot))
			return;
		foreach (string abiDir in Directory.GetDirectories(targetRoot))
		{
			string abi = Path.GetFileName(abiDir);
			string source = AndroidLauncher.FindPrebuiltBinary(abi, sourceRoot, string.IsNullOrEmpty(subdirectory) ? sourceName : Path.Combine(subdirectory, sourceName));
			if (source == null)
				continue;
			string target = Path.Combine(abiDir, targetName);
			if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(source))
				continue;
			log?.Invoke("Copying " + source + " to " + target);
			File.Copy(source, target, true);
		}
	}
}
