/*
 * Covers exporting the proxy setting into environment variables, splitting debug-server output
 * written to the log into lines for command subscribers, and a feature value after the licence is
 * marked expired. The class joins the Environment collection because UpdateVSEnvironment changes
 * variables of the whole test process. The proxy test saves both variables and restores them in
 * finally.
 */
using System;
using System.Collections.Generic;
using Xunit;

[Collection("Environment")]
public class PackageCoreTests
{
    /// <summary>
    /// A minimal console that only keeps the listeners the log attaches, so the test can hand text
    /// to them as if the server had printed it.
    /// </summary>
    class Console : CommandArgs2
    {
        public readonly List<ITestSession> Listeners = new List<ITestSession>();

        public bool IsRunning => true;
        public string AllText => "";
        public void TerminateProgram() { }
        public bool SendBreak() => false;
        public void SendText(string text) { }
        public void AddListener(ITestSession listener) => Listeners.Add(listener);
        public void RemoveListener(ITestSession listener) => Listeners.Remove(listener);
        public void Dispose() { }
    }

    [Fact]
    public void ProxyGoesIntoTheEnvironmentOnlyForTheChosenVariable()
    {
        string oldHttp = Environment.GetEnvironmentVariable("http_proxy"), oldHttps = Environment.GetEnvironmentVariable("https_proxy");
        try
        {
            Environment.SetEnvironmentVariable("https_proxy", null);
            var settings = new VisualGDB.VisualGDBSettings();
            settings.Common.Other.Proxy = "proxy:3128";
            settings.Common.Other.ProxyUserName = "user";
            settings.Common.Other.ProxyPassword = "pw";
            settings.Common.Other.ProxyVariable = VisualGDB.VisualGDBSettings.ProxyExportMode.HTTP;
            // With ProxyVariable set to HTTP, user name, password and host are joined as
            // user:pw@proxy:3128 into http_proxy alone, and https_proxy stays unset.
            settings.UpdateVSEnvironment();
            Assert.Equal("user:pw@proxy:3128", Environment.GetEnvironmentVariable("http_proxy"));
            Assert.Null(Environment.GetEnvironmentVariable("https_proxy"));

            // With None, http_proxy is not rewritten, so it keeps user:pw@proxy:3128 instead of
            // taking other:1.
            settings.Common.Other.ProxyVariable = VisualGDB.VisualGDBSettings.ProxyExportMode.None;
            settings.Common.Other.Proxy = "other:1";
            settings.UpdateVSEnvironment();
            Assert.Equal("user:pw@proxy:3128", Environment.GetEnvironmentVariable("http_proxy"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("http_proxy", oldHttp);
            Environment.SetEnvironmentVariable("https_proxy", oldHttps);
        }
    }

    [Fact]
    public void CommandsRegisteredInTheGdbLogReachTheSubscribersLineByLine()
    {
        var log = new GdbLogSink();
        var lines = new List<string>();
        new SessionCommandEvents(log).Subscribe(command => command.AddLogSink((source, console, level, line, tag, timestamp) => lines.Add(source + ":" + line)));

        var server = new Console();
        log.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Info, server, null);
        foreach (var listener in server.Listeners)
            listener.LogMessage(server, "Open On-Chip Debugger\r\nListening on port 3333\n");

        Assert.Equal(new[] { "GdbServer:Open On-Chip Debugger", "GdbServer:Listening on port 3333" }, lines);
    }

    [Fact]
    public void MenuTiersShowNothingWithoutALicence()
    {
        LicenseExpiry.MarkExpired();
        Assert.Equal(0, (int)EditionGate.Feature.ab);
    }
}
