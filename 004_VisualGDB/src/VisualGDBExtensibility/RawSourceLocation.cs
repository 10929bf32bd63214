namespace VisualGDBExtensibility
{
    /// <summary>
    /// A source file and a one-based line in it, as the debugger reports them.
    /// </summary>
    public struct RawSourceLocation
    {
        public readonly RawSourceFilePath File;
        public readonly int OneBasedLine;

        public RawSourceLocation(RawSourceFilePath file, int oneBasedLine)
        {
            File = file;
            OneBasedLine = oneBasedLine;
        }

        public RawSourceLocation(string file, int oneBasedLine)
            : this(new RawSourceFilePath(file), oneBasedLine)
        {
        }

        /// <summary>
        /// The line counted from 0, as the IDE's text positions count it (016's CodeContext2).
        /// </summary>
        public int ZeroBasedLine => OneBasedLine - 1;

        public bool IsValid
        {
            get { return File.Path != null && OneBasedLine > 0; }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", File.Path, OneBasedLine);
        }
    }
}
