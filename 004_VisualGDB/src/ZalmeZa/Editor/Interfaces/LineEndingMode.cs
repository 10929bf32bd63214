/*
 * Line ending choices: platform default, CRLF or LF.
 */
namespace ZalmeZa.Editor.Interfaces
{
    public enum LineEndingMode
    {
        PlatformDefault,
        CRLF,
        LF
    }
}
