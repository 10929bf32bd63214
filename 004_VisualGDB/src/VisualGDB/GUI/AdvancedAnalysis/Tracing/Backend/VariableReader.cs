namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// The access layer to the traced program's variables that the restore of recorded values is
    /// given beside the recorded data (the trace test window passes none).
    /// </summary>
    public abstract class VariableReader
    {
    }
}
