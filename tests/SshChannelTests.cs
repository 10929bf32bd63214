/*
 * Runs ShellChannel and SshConnectionInfo against the sshd of a shared fixture. Connect builds a
 * FileSystemProvider by hand from a socket and a libssh2 session, and the first four tests open
 * channels on it. The rest let SshConnectionInfo build its own session from the fixture's
 * settings. The tests read back output, errors, exit status and events, and the last one disposes
 * a connection before its channel.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

/// <summary>
/// The native SSH channel (ShellChannel over libssh2) against an sshd on a loopback port. The test
/// opens and signs in the libssh2 session itself, as the program's session would.
/// </summary>
public class SshChannelTests : IClassFixture<SshServerFixture>
{
	/// <summary>
	/// One fixture is shared by every test in the class and supplies Available, Port, KeyFile and
	/// CreateSettings.
	/// </summary>
	readonly SshServerFixture server;

	public SshChannelTests(SshServerFixture server)
	{
		this.server = server;
	}

	/// <summary>
	/// Every DllImport below loads this library by its Linux soname.
	/// </summary>
	const string Library = "libssh2.so.1";

	[DllImport(Library)] static extern int libssh2_init(int flags);
	[DllImport(Library)] static extern IntPtr libssh2_session_init_ex(IntPtr alloc, IntPtr free, IntPtr realloc, IntPtr data);
	[DllImport(Library)] static extern int libssh2_session_handshake(IntPtr session, int socket);
	[DllImport(Library)] static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, string userName, uint userNameLength, string publicKey, string privateKey, string passphrase);
	[DllImport(Library)] static extern void libssh2_session_set_blocking(IntPtr session, int blocking);

	[DllImport(Library)] static extern int libssh2_session_free(IntPtr session);

	FileSystemProvider Connect(out Socket socket)
	{
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
		// libssh2_init returns 0 on success and is called again on every connect.
		Assert.Equal(0, libssh2_init(0));
		// sshd may refuse connections for a moment after the fixture's probe connection left
		// without signing in; the handshake is tried again then.
		for (int attempt = 0; ; attempt++)
		{
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(IPAddress.Loopback, server.Port);
			IntPtr session = libssh2_session_init_ex(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			// Non-blocking from the start: the session's RunBlocking waits for the socket itself,
			// where libssh2's own wait would end on the runtime's signals.
			libssh2_session_set_blocking(session, 0);
			var provider = new FileSystemProvider(session, socket);
			// libssh2 takes the socket as an int file descriptor, so the handle is cast to one.
			int fd = (int)socket.Handle;
			int result = provider.RunBlocking(() => libssh2_session_handshake(session, fd), 10000);
			// A failed handshake is retried up to 20 times, 250 ms apart, which adds up to about 5
			// seconds; after that, the assertion below reports the failure.
			if (result != 0 && attempt < 20)
			{
				// The session is freed and the socket disposed before each retry, so a failed
				// attempt leaves nothing open.
				libssh2_session_free(session);
				socket.Dispose();
				System.Threading.Thread.Sleep(250);
				continue;
			}
			Assert.Equal(0, result);
			string user = Environment.UserName;
			// Signs in with the fixture's key pair and an empty passphrase; the user name's length
			// is passed explicitly.
			Assert.Equal(0, provider.RunBlocking(() => libssh2_userauth_publickey_fromfile_ex(session, user, (uint)user.Length, server.KeyFile + ".pub", server.KeyFile, ""), 10000));
			return provider;
		}
	}

	static string ReadAll(Stream stream)
	{
		var result = new MemoryStream();
		byte[] buffer = new byte[4096];
		int done;
		// Read returning 0 marks the end of the stream, so the loop collects everything the
		// command wrote before that.
		while ((done = stream.Read(buffer, 0, buffer.Length)) > 0)
			result.Write(buffer, 0, done);
		Assert.Equal(0, done);
		return Encoding.UTF8.GetString(result.ToArray());
	}

	[Fact]
	public void ChannelRunsACommandAndKeepsItsOutputAndErrorsApart()
	{
		var session = Connect(out Socket socket);
		using (socket)
		{
			using (ShellChannel channel = session.OpenChannel("cat; echo oops 1>&2", null, ChannelOptions.Normal))
			{
				byte[] input = Encoding.UTF8.GetBytes("hello\n");
				channel.k1.Write(input, 0, input.Length);
				// SendEof ends cat's input, so cat finishes and both reads below can reach the end
				// of their streams.
				channel.SendEof();
				Assert.Equal("hello\n", ReadAll(channel.y));
				Assert.Equal("oops\n", ReadAll(channel.l));
			}
		}
	}

	[Fact]
	public void ChannelWithATerminalRunsTheCommandOnAPseudoTerminal()
	{
		var session = Connect(out Socket socket);
		using (socket)
		{
			using (ShellChannel channel = session.OpenChannel("tty; echo $TERM; stty size", "xterm", ChannelOptions.Normal))
			{
				// With a terminal, lines end in \r\n, so carriage returns are removed before
				// splitting; stty size prints rows and then columns.
				string[] lines = ReadAll(channel.y).Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				Assert.StartsWith("/dev/pts/", lines[0]);
				Assert.Equal("xterm", lines[1]);
				Assert.Equal("25 80", lines[2]);
			}
		}
	}

	[Fact]
	public void CommandInATerminalRunsToItsEndAndLeavesItsExitStatus()
	{
		// As the remote file editor's sudo retry runs its command: to the end, then closed, then
		// the exit status read.
		var session = Connect(out Socket socket);
		using (socket)
		using (ShellChannel channel = session.OpenChannel("sleep 1; exit 3", "xterm", ChannelOptions.Normal))
		{
			using (var scope = new ShellCommandScope(channel, "exit 3"))
				scope.Run();
			channel.Close();
			// After Close, Available holds the exit status of the command, 3.
			Assert.Equal(3, channel.Available);
		}
	}

	[Fact]
	public void PolledChannelDeliversItsOutputThenReportsEofAndCloseOnce()
	{
		var session = Connect(out Socket socket);
		using (socket)
		using (ShellChannel channel = session.OpenChannel("echo hi; echo err 1>&2", null, ChannelOptions.Normal))
		{
			var stdout = new StringBuilder();
			var stderr = new StringBuilder();
			int eofCount = 0, closedCount = 0;
			var closed = new System.Threading.ManualResetEvent(false);
			// Stream 0 goes to stdout and any other stream to stderr; the lock on stdout guards
			// both builders while they are appended to.
			channel.DataReceived += (sender, buffer, offset, count, stream) =>
			{
				lock (stdout)
					(stream == 0 ? stdout : stderr).Append(Encoding.UTF8.GetString(buffer, offset, count));
			};
			channel.EofReceived += sender => eofCount++;
			channel.Closed += sender =>
			{
				closedCount++;
				closed.Set();
			};
			// Setting IsOpen starts delivery of the events; the test then waits up to 20 seconds
			// for Closed.
			channel.IsOpen = true;
			Assert.True(closed.WaitOne(20000));
			channel.Dispose();

			Assert.Equal("hi\n", stdout.ToString());
			Assert.Equal("err\n", stderr.ToString());
			// EOF and Close must each be reported exactly once, even though polling continues
			// until the channel is disposed.
			Assert.Equal(1, eofCount);
			Assert.Equal(1, closedCount);
		}
	}

	[Fact]
	public void ConnectionOpensChannelsOnItsOwnNativeSessionSignedInWithItsKey()
	{
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		{
			using (ShellChannel channel = connection.OpenChannel("echo $USER", null, ChannelOptions.Normal))
				Assert.Equal(Environment.UserName + "\n", ReadAll(channel.y));
			// The second channel runs on the same session.
			using (ShellChannel channel = connection.OpenChannel("echo again", "xterm", ChannelOptions.Normal))
				Assert.Equal("again\r\n", ReadAll(channel.y));
		}
	}

	[Fact]
	public void ClosedChannelGivesTheExitCodeOfItsCommand()
	{
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		using (ShellChannel channel = connection.OpenChannel("echo done; exit 3", null, ChannelOptions.Merge))
		{
			var closed = new System.Threading.ManualResetEvent(false);
			channel.Closed += sender => closed.Set();
			channel.IsOpen = true;
			Assert.True(closed.WaitOne(20000));
			Assert.Equal(3, channel.Available);
		}
	}

	[Fact]
	public void RunCommandGivesTheOutputLinesAndNullForAFailedCheckedCommand()
	{
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
		using (var connection = new SshConnectionInfo(server.CreateSettings(), null))
		{
			connection.Connect();
			// With checking on, a successful command gives its output lines.
			Assert.Equal(new[] { "one", "two" }, connection.RunCommand("printf 'one\\ntwo\\n'", true, null));
			var errors = new System.Collections.Generic.List<string>();
			// A checked command that fails gives null, and its error lines go to the callback.
			Assert.Null(connection.RunCommand("echo missing 1>&2; false", true, (line, type) => errors.Add(line)));
			Assert.Equal(new[] { "missing" }, errors);
			// With checking off, the failing false command gives an empty result rather than null.
			Assert.Empty(connection.RunCommand("false", false, null));
		}
	}

	[Fact]
	public void AChannelLeftOpenIsDisposedSafelyAfterItsConnection()
	{
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
		var connection = new SshConnectionInfo(server.CreateSettings(), null);
		ShellChannel channel = connection.OpenChannel("sleep 30", null, ChannelOptions.Normal);
		channel.IsOpen = true;
		// The connection is disposed while the channel is still open. The channel's own Dispose
		// must then not throw, and the connection must refuse to open new channels.
		connection.Dispose();
		channel.Dispose();
		Assert.Throws<ObjectDisposedException>(() => connection.OpenChannel("true", null, ChannelOptions.Normal));
	}
}
