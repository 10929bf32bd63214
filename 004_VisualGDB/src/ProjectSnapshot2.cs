/// <summary>
/// Bundles the workspace, build options, output sink, primary and secondary document arrays, item
/// context sources, a revision number, a label, a document resolver and a checkpoint log into one
/// value. The constructor copies each argument into its matching readonly field without checks, so
/// null arrays or references pass through unchanged. The arrays' contents stay mutable, since
/// readonly fixes only the references.
/// </summary>
public struct ProjectSnapshot2
{
    public readonly Workspace2 workspace;
    public readonly BuildOptions buildOptions;
    public readonly OutputSink scope;
    public readonly Document[] documents;
    public readonly Document[] secondaryDocuments;
    public readonly IContextSource<ItemDescriptor>[] providers;
    public readonly int revision;
    public readonly string label;
    public readonly DocumentResolver logger;
    public readonly CheckpointLog diagnostics;

    public ProjectSnapshot2(Workspace2 workspace,
        BuildOptions buildOptions,
        OutputSink scope, 
        Document[] documents,
        Document[] secondaryDocuments,
        IContextSource<ItemDescriptor>[] providers,
        int revision,
        string label,
        DocumentResolver logger,
        CheckpointLog diagnostics)
    {
        this.workspace = workspace;
        this.buildOptions = buildOptions;
        this.scope = scope;
        this.documents = documents;
        this.secondaryDocuments = secondaryDocuments;
        this.providers = providers;
        this.revision = revision;
        this.label = label;
        this.logger = logger;
        this.diagnostics = diagnostics;
    }
}
