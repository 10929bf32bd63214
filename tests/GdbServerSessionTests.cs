/*
 * Checks how GdbServerSession's Dispose treats its server program. A ServerProgram fake records
 * whether it was terminated or disposed. Three sessions cover an owned program, one marked not
 * owned, and one whose settings keep the server running on exit.
 */
using Xunit;

public class GdbServerSessionTests
{
    class ServerProgram : CommandArgs2
    {
        public bool Running = true, Terminated, Disposed;

        public bool IsRunning => Running;
        public string AllText => "";
        /// <summary>
        /// Terminating also clears Running, so IsRunning turns false as it would for a real
        /// process.
        /// </summary>
        public void TerminateProgram() { Terminated = true; Running = false; }
        public bool SendBreak() => false;
        public void SendText(string text) { }
        public void AddListener(ITestSession listener) { }
        public void RemoveListener(ITestSession listener) { }
        public void Dispose() { Disposed = true; }
    }

    [Fact]
    public void EndingTheSessionStopsTheServerItOwnsAndLeavesABorrowedOneRunning()
    {
        var owned = new ServerProgram();
        var session = new GdbServerSession(null) { Program = owned };
        session.Dispose();
        Assert.True(owned.Terminated);
        Assert.True(owned.Disposed);
        // Dispose also detaches the program from the session.
        Assert.Null(session.Program);

        var borrowed = new ServerProgram();
        // A borrowed program is neither terminated nor disposed.
        new GdbServerSession(null) { Program = borrowed, IsOwned = false }.Dispose();
        Assert.False(borrowed.Terminated);
        Assert.False(borrowed.Disposed);

        var kept = new ServerProgram();
        var keeping = new GdbServerSession(null) { Program = kept };
        keeping.ServerSettings.TerminateGDBServerOnExit = false;
        // With TerminateGDBServerOnExit off, the owned program is disposed but not terminated.
        keeping.Dispose();
        Assert.False(kept.Terminated);
        Assert.True(kept.Disposed);
    }
}
