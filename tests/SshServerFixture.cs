/*
 * Starts a private OpenSSH server for the SSH test classes, which share one instance through
 * xUnit's class fixture. The constructor creates a host key and a user key in a new temporary
 * directory, makes the user key the only authorized key, writes a config for a free loopback port,
 * and waits until the port accepts connections. CreateSettings then describes a key login to that
 * port. Dispose stops the server and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VisualTTY;

/// <summary>
/// An OpenSSH server on a free loopback port, with a host key and a user key made for the test;
/// it lets the current user in with that key. Available is false where sshd is not installed.
/// </summary>
public class SshServerFixture : IDisposable
{
	/// <summary>
	/// This field hides System.IO.Directory inside the class, so the code below has to name
	/// System.IO.Directory in full.
	/// </summary>
	public readonly string Directory;
	public readonly int Port;
	public readonly string KeyFile;
	readonly Process _Server;

	/// <summary>
	/// Only the early return in the constructor leaves _Server null, and it does so when sshd or
	/// ssh-keygen is not installed.
	/// </summary>
	public bool Available => _Server != null;

	public SshServerFixture()
	{
		const string sshd = "/usr/sbin/sshd";
		if (!File.Exists(sshd) || !File.Exists("/usr/bin/ssh-keygen"))
			return;

		Directory = Path.Combine(Path.GetTempPath(), "sshd-test-" + Process.GetCurrentProcess().Id + "-" + Path.GetRandomFileName());
		System.IO.Directory.CreateDirectory(Directory);
		// sshd expects this directory to exist and stops at startup without it.
		System.IO.Directory.CreateDirectory("/run/sshd");
		KeyFile = Path.Combine(Directory, "user_key");
		string hostKey = Path.Combine(Directory, "host_key");
		// Both keys are ed25519 with an empty passphrase (-N ""), so the tests can log in without
		// prompting.
		Run("/usr/bin/ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{hostKey}\"");
		Run("/usr/bin/ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{KeyFile}\"");
		File.Copy(KeyFile + ".pub", Path.Combine(Directory, "authorized_keys"));

		// Binding to port 0 makes the system pick a free port. The listener is stopped once the
		// port is read, so sshd can bind to that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();

		string config = Path.Combine(Directory, "sshd_config");
		// StrictModes no turns off sshd's permission checks on the temporary files, and
		// PasswordAuthentication no leaves the key as the only way in.
		File.WriteAllText(config, string.Join("\n",
			"ListenAddress 127.0.0.1:" + Port,
			"HostKey " + hostKey,
			"AuthorizedKeysFile " + Path.Combine(Directory, "authorized_keys"),
			"PidFile " + Path.Combine(Directory, "sshd.pid"),
			"PasswordAuthentication no",
			"PermitRootLogin prohibit-password",
			"StrictModes no",
			"UsePAM no",
			"Subsystem sftp internal-sftp",
			""));

		// -D keeps sshd in the foreground so it can be killed later, and -e sends its log to
		// stderr.
		_Server = Process.Start(new ProcessStartInfo(sshd, $"-D -e -f \"{config}\"") { UseShellExecute = false, RedirectStandardError = true });
		// stderr is read and discarded asynchronously, so a full pipe cannot block the server.
		_Server.ErrorDataReceived += (s, e) => { };
		_Server.BeginErrorReadLine();
		// Polls up to 100 times with 100 ms pauses, about 10 seconds in all, until a TCP connect
		// succeeds.
		for (int i = 0; i < 100; i++)
		{
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, Port);
					return;
				}
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
		throw new Exception("sshd did not start listening on port " + Port);
	}

	static void Run(string program, string arguments)
	{
		using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
		{
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception(program + " failed");
		}
	}

	public SSHConnectionSettings CreateSettings() => new SSHConnectionSettings
	{
		HostName = "127.0.0.1:" + Port,
		UserName = Environment.UserName,
		AuthenticationType = AuthType.OpenSSHKey,
		ExplicitKeyFile = KeyFile,
	};

	/// <summary>
	/// Errors from killing the server or deleting the directory are ignored, so cleanup never
	/// throws.
	/// </summary>
	public void Dispose()
	{
		if (_Server != null)
		{
			try
			{
				_Server.Kill();
				_Server.WaitForExit(5000);
			}
			catch
			{
			}
		}
		try
		{
			if (Directory != null)
				System.IO.Directory.Delete(Directory, true);
		}
		catch
		{
		}
	}
}
