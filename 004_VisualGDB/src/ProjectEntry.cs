/*
 * Declares an abstract entry with nested subclasses holding text plus an enabled flag,
 * identifiable templates, or a string list plus a lock flag; AppPair pairs two workspace app
 * values.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

public abstract class ProjectEntry
{
    /// <summary>
    /// Protected, so entries are created only through subclasses.
    /// </summary>
    protected ProjectEntry()
    {
    }

    public class TextEntry : ProjectEntry
    {
        public string Text;
        public bool IsEnabled;
    }

    public class TemplateEntry : ProjectEntry
    {
        public IIdentifiable[] Templates;
    }

    public class ListEntry : ProjectEntry
    {
        public string[] Items;
        public bool IsLocked;
    }

    public struct AppPair
    {
        public ParsedVitisWorkspace.ParsedApp App;
        public ParsedVitisWorkspace.SpecialApp Special;
    }
}
