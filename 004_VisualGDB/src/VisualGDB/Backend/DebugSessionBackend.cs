/*
 * Output line severities and raw streams, plus the kinds of suggestion offered for setting text.
 */
namespace VisualGDB.Backend
{
    public enum OutputLineType
    {
        Warning, Error, Info, Verbose, Raw, RawStderr
    }

    public enum SettingTextSuggestionType
    {
        Variable,
        EnvVariable,
        File,
        Folder
    }
}
