using System.Collections.ObjectModel;
using System.IO;

/// <summary>
/// The root node of a project's tree while the project has no structure to show (still loading,
/// or failed): the project's file name with the node's status children under it (a progress node
/// or an error node), and the project-level commands of its handler.
/// </summary>
internal abstract class TreeNodeBase2 : BindableBase, AnalysisResult
{
    /// <summary>
    /// The project that the node stands for.
    /// </summary>
    protected readonly CMakeProjectModel dbp;

    /// <summary>
    /// The handler of the node's commands; the status children answer the same commands.
    /// </summary>
    protected readonly ICommandHandler dbq;

    /// <summary>
    /// The status children.
    /// </summary>
    protected readonly ObservableCollection<AnalysisResult> b_2 = new ObservableCollection<AnalysisResult>();

    protected TreeNodeBase2(CMakeProjectModel project, ICommandHandler handler)
    {
        dbp = project;
        dbq = handler;
    }

    public abstract EnumPair NodeImage { get; }

    public virtual string Label => Path.GetFileNameWithoutExtension(dbp.ProjectFilePath);

    EnumPair AnalysisResult.IconPair => NodeImage;

    ObservableCollection<AnalysisResult> AnalysisResult.Children2 => b_2;

    public object Tag { get; set; }

    public ICommandHandler Commands => dbq;

    public BrowseNode CreateProperties() => null;

    public DocumentRef GetCanonicalName() => default(DocumentRef);

    public ItemType GetItemType() => ItemType.VirtualDirectory;

    public override bool IsExpandedByDefault() => true;

    /// <summary>
    /// A status child: a line of text with no children of its own, whose action runs when it is
    /// double-clicked.
    /// </summary>
    public abstract class StatusItemBase : BindableBase, AnalysisResult
    {
        readonly ICommandHandler _Handler;

        protected StatusItemBase(ICommandHandler handler)
        {
            _Handler = handler;
        }

        public abstract string Label { get; }

        public abstract EnumPair NodeImage { get; }

        EnumPair AnalysisResult.IconPair => NodeImage;

        ObservableCollection<AnalysisResult> AnalysisResult.Children2 => null;

        public object Tag { get; set; }

        public ICommandHandler Commands => _Handler;

        public BrowseNode CreateProperties() => null;

        public DocumentRef GetCanonicalName() => default(DocumentRef);

        public ItemType GetItemType() => ItemType.VirtualDirectory;

        /// <summary>
        /// What a double click on the node does; false when it does nothing.
        /// </summary>
        public virtual bool RunAction() => false;

        /// <summary>
        /// The double click runs the node's action instead of opening a document.
        /// </summary>
        public override bool HandlesActivation() => RunAction();
    }

    /// <summary>
    /// Shown while the project loads.
    /// </summary>
    public abstract class ProgressNodeBase : StatusItemBase
    {
        protected ProgressNodeBase(ICommandHandler handler) : base(handler)
        {
        }

        public override string Label => "Loading...";
    }

    /// <summary>
    /// Shown when the project failed to load: the given text, or a pointer to the output window
    /// where the load reported its errors.
    /// </summary>
    public abstract class ErrorNodeBase : StatusItemBase
    {
        readonly string _Text;

        protected ErrorNodeBase(ICommandHandler handler, string text) : base(handler)
        {
            _Text = text;
        }

        public override string Label => _Text ?? "The project failed to load. See the output window for details.";
    }
}
