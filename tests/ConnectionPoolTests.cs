using System;
using System.IO;
using VisualTTY;
using ZalmeZa.Commands;
using Xunit;

/// <summary>
/// The IDE's pooled SSH connections (ServiceHost's session manager): a connection stays open while
/// a runner uses it and is closed by the idle cleanup that the IDE runs on a timer once nobody used
/// it for the timeout; the user's PTY request delays reach the connection's native session.
/// </summary>
public class ConnectionPoolTests : IClassFixture<SshServerFixture>, IDisposable
{
	readonly SshServerFixture _Server;
	readonly string _StoreDir = Path.Combine(Path.GetTempPath(), "sshstore-" + Path.GetRandomFileName());

	public ConnectionPoolTests(SshServerFixture server)
	{
		_Server = server;
		Assert.True(server.Available, "sshd (openssh-server) is needed for the SSH tests");
	}

	public void Dispose()
	{
		if (Directory.Exists(_StoreDir))
			Directory.Delete(_StoreDir, true);
	}

	[Fact]
	public void IdleCleanupClosesOnlyConnectionsThatNoRunnerUses()
	{
		var store = new SshSettingsStore(_StoreDir);
		var settings = _Server.CreateSettings();
		store.AddConnection(settings);
		var host = new RemoteHostSettings { HostName = settings.HostName, UserName = settings.UserName, Transport = TransportType.SSH };

		using (var pool = new ConnectionPool(store) { PtySettings = new FileSystemProvider.PtyTiming { MinimalDelay = 30, ExtraDelay = 5 } })
		{
			var runner = pool.Connect(host, ConnectionMode.Default, null);
			var connection = ((FileSystemHost)runner.target).Connection;
			Assert.Equal(30, connection.ChannelSession.MinimumPtyRequestInterval);
			Assert.Equal(5, connection.ChannelSession.ExtraPtyRequestDelay);

			pool.CleanupIdleSessions(0);
			Assert.True(connection.IsConnected);
			Assert.Equal("in use", runner.RunCommandChecked("echo", "in use").OnlyMeaningfullStdOutLine);

			runner.Dispose();
			pool.CleanupIdleSessions(10);
			Assert.True(connection.IsConnected);

			pool.CleanupIdleSessions(0);
			Assert.False(connection.IsConnected);
			using (var next = pool.Connect(host, ConnectionMode.Default, null))
				Assert.NotSame(connection, ((FileSystemHost)next.target).Connection);
		}
	}
}
