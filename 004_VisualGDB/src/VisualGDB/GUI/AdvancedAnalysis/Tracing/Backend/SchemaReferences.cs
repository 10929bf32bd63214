namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// The references between data items that a trace schema node is built with.
    /// </summary>
    public class SchemaReferences
    {
    }
}
