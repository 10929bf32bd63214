namespace BSPEngine
{
    /// <summary>
    /// The status line of a GDB command ("^done", "^error", ...) and what the GDB stub printed
    /// while it ran.
    /// </summary>
    public struct SimpleGDBCommandResult
    {
        public string MainStatus;
        public string[] StubOutput;
    }
}
