using System;
using System.IO;
using GardaTec.Terminal;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using Xunit;

/// <summary>
/// The smart terminal's commands on this computer (PackageTerminalTarget.StartCommand for a local
/// directory): run by the shell in the working directory with the environment changes, their
/// output and exit code read back as the terminal window reads them.
/// </summary>
public class SmartTerminalTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "smartterm-" + Path.GetRandomFileName());

	public SmartTerminalTests() => Directory.CreateDirectory(dir);

	public void Dispose() => Directory.Delete(dir, true);

	[Fact]
	public void LocalCommandRunsInItsDirectoryWithItsEnvironmentAndReportsOutputAndExitCode()
	{
		var environment = new ModifiedEnvirionment();
		environment.Set("GREETING", "hello");
		environment.Set("GREETING2", "%GREETING% again");
		var request = new TerminalProcessRequest("echo \"$GREETING2\"; pwd; ls missing-file; exit 3", new DocumentPath(dir), environment);

		bool disposed = false;
		using (var session = LocalTerminalSession.Start(new TerminalCommandRequest(request, new TerminalDimensions(80, 24)), () => disposed = true, null))
		{
			string output = new StreamReader(session.OutputStream).ReadToEnd();
			Assert.Equal(3, session.TryWait(10000));

			var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal("hello again", lines[0]);
			Assert.Equal(Path.GetFullPath(dir), Path.GetFullPath(lines[1]));
			Assert.Contains("missing-file", lines[2]);
			Assert.Same(request, session.Setup.Request);
		}
		Assert.True(disposed);
	}
}
