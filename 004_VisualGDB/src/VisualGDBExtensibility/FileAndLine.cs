namespace VisualGDBExtensibility
{
    /// <summary>
    /// A source file and a zero-based line in it; the default value stands for no location.
    /// </summary>
    public struct FileAndLine
    {
        public readonly string File;
        public readonly int Line;

        public FileAndLine(string file, int line)
        {
            File = file;
            Line = line;
        }

        public bool IsValid
        {
            get { return File != null && Line >= 0; }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", File, Line + 1);
        }
    }
}
