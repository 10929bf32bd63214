namespace GardaTec.Debugging.Tracing
{
    /// <summary>
    /// A tracepoint level as the trace views offer it in their level lists (1 to 7): shown as its
    /// number. A level above 1 hides the events of tracepoints whose level is lower.
    /// </summary>
    public class TracepointLevelWrapper
    {
        public readonly int Level;

        public TracepointLevelWrapper(int level)
        {
            Level = level;
        }

        public override string ToString() => Level.ToString();
    }
}
