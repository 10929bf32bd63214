/// <summary>
/// Keeps an ordered list of named logs and turns them into plain text lines. Each log gets a title
/// header, then its own lines, then a blank line.
/// </summary>
public class NamedLogCollection {
    public System.Collections.Generic.List<MeldeTia.SimpleNamedLog> Logs {
        get {
            return this.logs;
        }
    }
    internal string[] ExportLines() {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        // Output follows list order. An empty collection yields an empty array.
        foreach (MeldeTia.SimpleNamedLog log in this.Logs) {
            lines.Add("--- " + log.Title + " ---");
            log.Export(lines);
            lines.Add("");
        }
        return lines.ToArray();
    }
    /// <summary>
    /// Readonly fixes only the list instance. Logs returns this same list, so callers add or remove
    /// entries through it.
    /// </summary>
    private readonly System.Collections.Generic.List<MeldeTia.SimpleNamedLog> logs = new System.Collections.Generic.List<MeldeTia.SimpleNamedLog>();
    public NamedLogCollection() {
    }
}
