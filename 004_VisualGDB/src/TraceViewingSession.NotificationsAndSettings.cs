/*
 * Holds the owning session, a settings source read by field indexers, and CanRefresh, false
 * without storage.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

partial class TraceViewManager
{
    readonly ITraceViewingSession _session;

    /// <inheritdoc />
    public ITraceViewingSession Session => _session;
    readonly ISettingsSource _settings = new ISettingsSource();
    public bool CanRefresh => _storage?.j_2 == false;
}
