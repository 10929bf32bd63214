/*
 * Lists the numeric formats and the text encodings in which a memory window can show data.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public enum MemoryWindowDataFormat
    {
        Hexadecimal, Signed, Unsigned
    }

    public enum MemoryWindowTextFormat
    {
        None, ANSI, Unicode
    }
}
