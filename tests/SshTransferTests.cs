/*
 * Copies directory trees both ways with RemoteCopier over a connection to the loopback sshd, whose
 * "remote" paths are directories on this machine. The download test builds a tree with a nested
 * binary file, a relative symlink and an absolute symlink pointing outside the tree. It then
 * checks the unpacked files, a Completed progress event and the statistics file. The upload test
 * checks a long nested path and a filter that leaves out .tmp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// RemoteCopier (SSH transfers through a remote tar) against an sshd on a loopback port; the
/// "remote" directories are on this computer.
/// </summary>
public class SshTransferTests : IClassFixture<SshServerFixture>
{
	readonly SshServerFixture server;

	public SshTransferTests(SshServerFixture server)
	{
		this.server = server;
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
	}

	/// <summary>
	/// Each call makes a new, uniquely named directory under the temp path, so separate tests never
	/// share files.
	/// </summary>
	static string NewDirectory()
	{
		string dir = Path.Combine(Path.GetTempPath(), "s08-transfer-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	static void Shell(string command)
	{
		// The whole command is wrapped in double quotes for sh -c, with its own double quotes
		// escaped, so single-quoted paths pass through unchanged. A non-zero exit fails the test.
		using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
		{
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}
	}

	[Fact]
	public void DownloadUnpacksTheRemoteTarStreamAndFetchesUnresolvableLinksAgainFollowed()
	{
		string remote = NewDirectory(), local = NewDirectory(), outside = NewDirectory();
		// Each byte is i*7 truncated to 8 bits, so for example i=37 gives 259, stored as 3. The
		// 70000 bytes are enough to span many buffers.
		byte[] data = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
		File.WriteAllText(Path.Combine(remote, "a.txt"), "hello\n");
		Directory.CreateDirectory(Path.Combine(remote, "sub", "deeper"));
		File.WriteAllBytes(Path.Combine(remote, "sub", "deeper", "data.bin"), data);
		File.WriteAllText(Path.Combine(outside, "elsewhere.txt"), "outside\n");
		// link.txt points to a file inside the tree by a relative path. abs.txt points by an
		// absolute path to a directory outside the tree.
		Shell($"ln -s ../a.txt '{remote}/sub/link.txt' && ln -s '{outside}/elsewhere.txt' '{remote}/abs.txt'");

		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		{
			connection.Connect();
			var copier = new RemoteCopier(connection);
			var progress = new List<RemoteCopier.ProgressInfo>();
			copier.Progress += progress.Add;
			// The statistics file sits next to the local directory rather than inside it, so it
			// does not count among the downloaded files.
			string statistics = Path.Combine(local, "..", Path.GetFileName(local) + ".stats.xml");
			copier.Download(remote, local, statistics);

			Assert.Equal("hello\n", File.ReadAllText(Path.Combine(local, "a.txt")));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "sub", "deeper", "data.bin")));
			// A relative link to a file of the archive is resolved here...
			Assert.Equal("hello\n", File.ReadAllText(Path.Combine(local, "sub", "link.txt")));
			// ...one that points outside it is fetched by a second tar run that follows links.
			Assert.Equal("outside\n", File.ReadAllText(Path.Combine(local, "abs.txt")));
			Assert.Contains(progress, p => p.Kind == RemoteCopier.ProgressKind.Completed);
			var stats = (MeldeTia.DirectoryStatistics)new System.Xml.Serialization.XmlSerializer(typeof(MeldeTia.DirectoryStatistics)).Deserialize(File.OpenRead(statistics));
			// Three files are counted: a.txt, data.bin and abs.txt. The bytes are 6 ("hello\n") +
			// 70000 + 8 ("outside\n") = 70014.
			Assert.Equal(3, stats.TotalFiles);
			Assert.Equal(6 + data.Length + 8, stats.TotalBytes);
		}
	}

	[Fact]
	public void UploadWritesATarStreamThatTheRemoteTarUnpacks()
	{
		// Only the parent directory exists; "target" itself is created by the upload.
		string local = NewDirectory(), remote = Path.Combine(NewDirectory(), "target");
		byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
		File.WriteAllText(Path.Combine(local, "top.txt"), "top\n");
		// The archive path of this file is 90 + 1 + 90 + 1 + 25 = 207 characters, beyond the
		// 100-character name field of a tar header.
		string longDir = Path.Combine(local, new string('d', 90), new string('e', 90));
		Directory.CreateDirectory(longDir);
		File.WriteAllBytes(Path.Combine(longDir, "file-with-a-long-path.bin"), data);
		File.WriteAllText(Path.Combine(local, "skipped.tmp"), "no\n");

		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		{
			connection.Connect();
			var copier = new RemoteCopier(connection);
			// The filter gets each path and returns false for the ones ending in ".tmp", so
			// skipped.tmp is never sent.
			copier.Upload(local, remote, path => !path.EndsWith(".tmp"));
		}

		Assert.Equal("top\n", File.ReadAllText(Path.Combine(remote, "top.txt")));
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(remote, new string('d', 90), new string('e', 90), "file-with-a-long-path.bin")));
		Assert.False(File.Exists(Path.Combine(remote, "skipped.tmp")));
	}
}
