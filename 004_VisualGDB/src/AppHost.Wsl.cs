using System;
using Microsoft.Win32;

public static partial class AppHost
{
	/// <summary>
	/// The distributions of the Windows Subsystem for Linux that this user has registered.
	/// </summary>
	public static class WslDistributions
	{
		const string LxssKey = @"Software\Microsoft\Windows\CurrentVersion\Lxss";

		/// <summary>
		/// The default distribution. Where the program runs on Linux, or no distribution is
		/// registered, the context has no name and commands run in the local shell.
		/// </summary>
		public static ExecutionContext GetDefault()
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

		/// <summary>
		/// The distribution in which a host of the Linux subsystem (named by its host name) runs the
		/// given kind of work, which sees this computer's files under /mnt; null for any other host,
		/// whose paths are not this computer's.
		/// </summary>
		public static ExecutionContext GetExecutionContext(ZalmeZa.Commands.RemoteHostSettings host, HostKinds.PlatformKind kind)
		{
			if (host?.Transport != ZalmeZa.Commands.TransportType.LinuxSubsystem)
				return null;
			return new ExecutionContext(host.HostName);
		}

		/// <summary>
		/// Every registered distribution; the default one only when <paramref name="includeDefault"/>
		/// is set. Empty where the program runs on Linux.
		/// </summary>
		public static ExecutionContext[] GetDistributions(bool includeDefault)
		{
			var result = new System.Collections.Generic.List<ExecutionContext>();
			using (var key = Environment.OSVersion.Platform == PlatformID.Win32NT ? Registry.CurrentUser.OpenSubKey(LxssKey, false) : null)
			{
				if (key == null)
					return result.ToArray();
				string defaultId = key.GetValue("DefaultDistribution") as string;
				foreach (string id in key.GetSubKeyNames())
				{
					if (!includeDefault && id == defaultId)
						continue;
					using (var distro = key.OpenSubKey(id, false))
					{
						if (distro?.GetValue("DistributionName") is string name)
							result.Add(new ExecutionContext(name));
					}
				}
			}
			return result.ToArray();
		}
	}
}
