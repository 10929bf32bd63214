namespace ZalmeZa.Commands
{
	/// <summary>
	/// Where a file of this computer is seen from a build machine.
	/// </summary>
	public static class RemoteHostPathMapping
	{
		/// <summary>
		/// A WSL distribution sees this computer's drives under /mnt (C:\x becomes /mnt/c/x); for
		/// this computer (no host) and any other host the path stays as it is.
		/// </summary>
		public static string MapLocalPath(this RemoteHostSettings host, string localPath)
		{
			if (RemoteHostSettings.IsValid(host) && host.Transport == TransportType.LinuxSubsystem)
				return new ExecutionContext(host.HostName).WindowsToLinuxPath(localPath) ?? localPath;
			return localPath;
		}
	}
}
