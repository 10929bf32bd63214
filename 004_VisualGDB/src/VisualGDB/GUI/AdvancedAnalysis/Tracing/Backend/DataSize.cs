namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// The size of a traceable data item in bytes.
    /// </summary>
    public struct DataSize
    {
        public readonly long Bytes;

        public DataSize(long bytes)
        {
            Bytes = bytes;
        }

        public override string ToString() => Bytes + " bytes";
    }
}
