using System;
using Microsoft.Win32;

public static partial class AppHost
{
	/// <summary>
	/// The distributions of the Windows Subsystem for Linux that this user has registered.
	/// </summary>
	public static class k2
	{
		const string LxssKey = @"Software\Microsoft\Windows\CurrentVersion\Lxss";

		/// <summary>
		/// The default distribution. Where the program runs on Linux, or no distribution is
		/// registered, the context has no name and commands run in the local shell.
		/// </summary>
		public static ExecutionContext f()
		{
			using (var key = Environment.OSVersion.Platform == PlatformID.Win32NT ? Registry.CurrentUser.OpenSubKey(LxssKey, false) : null)
			{
				string id = key?.GetValue("DefaultDistribution") as string;
				if (id == null)
					return new ExecutionContext(null);
				using (var distro = key.OpenSubKey(id, false))
					return new ExecutionContext(distro?.GetValue("DistributionName") as string);
			}
		}
	}
}
