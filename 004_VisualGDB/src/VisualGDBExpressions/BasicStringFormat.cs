namespace VisualGDBExpressions
{
    /// <summary>
    /// The encoding of a zero-terminated string read from target memory.
    /// </summary>
    public enum BasicStringFormat
    {
        /// <summary>
        /// One byte a character, in the target's own code page.
        /// </summary>
        Native,
        UTF8,
        UTF16,
        UTF32,
    }
}
