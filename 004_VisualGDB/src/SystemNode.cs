using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class SystemNode : IIdentifiable
{
    public string SystemName;
    public ParsedVitisWorkspace.ParsedSystem ParsedSystem;
    public ParsedVitisWorkspace.ParsedApp[] Apps;
    /// <summary>
    /// The system name is embedded as is, so two nodes with the same name share one ID.
    /// </summary>
    public string UniqueID => $"system://{SystemName}";
}
