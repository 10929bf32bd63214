namespace VisualGDBExtensibility
{
    /// <summary>
    /// A source file path as the debugger reports it, before any mapping to a local file.
    /// </summary>
    public struct RawSourceFilePath
    {
        public readonly string Path;

        public RawSourceFilePath(string path)
        {
            Path = path;
        }

        /// <summary>
        /// False when no path is known (a frame without debug information).
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Path);

        public override string ToString()
        {
            return Path;
        }
    }
}
