using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Where the records of what was copied to a host (TransferSession) are kept: one file per pair
/// of local and remote directory under a cache directory (for example one per project and host).
/// </summary>
public class DownloadOptions
{
	/// <summary>
	/// How a synchronization uses the record.
	/// </summary>
	public enum g
	{
		/// <summary>
		/// No record: every file is compared with the target.
		/// </summary>
		a,
		/// <summary>
		/// The record starts over: every file is copied once more and recorded.
		/// </summary>
		b,
		/// <summary>
		/// Files recorded as copied and not changed since are not copied again.
		/// </summary>
		c,
	}

	public readonly string CacheDirectory;

	public DownloadOptions(string cacheDirectory)
	{
		CacheDirectory = cacheDirectory;
	}

	/// <summary>
	/// The record of copies from the local directory to the remote one; null for g.a.
	/// </summary>
	public TransferSession a(string localDirectory, string remoteDirectory, g mode)
	{
		if (mode == g.a)
			return null;
		string key = Path.GetFullPath(localDirectory).ToLowerInvariant() + "\n" + remoteDirectory;
		string name;
		using (var sha = SHA1.Create())
			name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
		return new TransferSession(Path.Combine(CacheDirectory, name, CommandRunner2.CacheFileName), mode == g.b) { LocalDirectory = Path.GetFullPath(localDirectory) };
	}
}
