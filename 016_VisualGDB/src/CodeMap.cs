/*
 * Connects a code-map backend to Visual Studio DGML graph documents. CodeMapController registers
 * for graph document events and attaches a CodeMapView2 and a context menu command to document
 * windows. It also forwards cursor-location updates from the backend to every registered view.
 * When a menu command runs, the view copies the live graph into a CodeMapSearchResult, and the
 * backend command fills that copy on a worker thread while ProgressReporter2 posts progress to the
 * UI thread. Complete then merges the copy back as one undoable update, with CodeMapNode exposing
 * each GraphNode's DGML properties to the backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Progression.CodeSchema;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Threading;
using GalleRio;

/// <summary>
/// Wraps a GraphNode without copying it. Every property reads or writes the node directly, so
/// changes land in whichever graph owns that node, either the live document or a transaction copy.
/// </summary>
class CodeMapNode : ICodeMapNode
{
    public readonly GraphNode Node;
    public CodeMapNode(GraphNode node)
    {
        Node = node;
    }

    public Guid LanguageID
    {
        get
        {
            // The language is stored as a string. A missing value gives Guid.Empty, and so does an
            // unparseable one, because ret keeps its default when TryParse fails.
            string strVal = Node[DgmlProperties.Language] as string;
            if (strVal == null)
                return Guid.Empty;
            Guid ret;
            Guid.TryParse(strVal, out ret);
            return ret;
        }

        set
        {
            // Stored in braced form. Guid.TryParse accepts that form, so both this getter and
            // SelectedCategories can read it back.
            Node[DgmlProperties.Language] = "{" + value.ToString() + "}";
        }
    }
    public string Name
    {
        get
        {
            return Node[DgmlProperties.Label] as string;
        }
        set
        {
            Node[DgmlProperties.Label] = value;
        }
    }

    public string Description
    {
        get
        {
            return Node[DgmlProperties.Description] as string;
        }
        set
        {
            Node[DgmlProperties.Description] = value;
        }
    }

    /// <summary>
    /// Only the Method, Field and Class categories are recognised; anything else reads as Unknown.
    /// </summary>
    public CodeMapNodeType Type
    {
        get
        {
            return CodeMapController.GetNodeCategory(Node);
        }
        set
        {
            GraphCategory cat;
            switch (value)
            {
                case CodeMapNodeType.Method:
                    cat = NodeCategories.Method;
                    break;
                case CodeMapNodeType.Data:
                    cat = NodeCategories.Field;
                    break;
                case CodeMapNodeType.Type:
                    cat = NodeCategories.Class;
                    break;
                default:
                    // Unknown or any other value cannot be written, so the setter throws rather
                    // than leave the node with no category.
                    throw new ArgumentException("Invalid node category");
            }

            // ToArray snapshots the categories so the collection is not modified while it is being
            // enumerated. Afterwards the node carries exactly one category.
            foreach (var c in Node.Categories.ToArray())
                Node.RemoveCategory(c);
            Node.AddCategory(cat);
        }
    }

    public string UniqueID
    {
        get
        {
            // Recovers the backend codepath from the escaped, parenthesized node id that
            // EncodeNodeId built.
            return CodeMapController.DecodeNodeId(Node.Id.ToString());
        }
    }

    public string IDForLocationSearches
    {
        get
        {
            return Node[DgmlProperties.QueryPath] as string;
        }
        set
        {
            Node[DgmlProperties.QueryPath] = value;
        }
    }
}

/// <summary>
/// Holds per-window state: the graph pane, the owning controller and the SynchronizationContext
/// captured at construction. FocusManually posts results back through that context. If the view is
/// built on a thread without a context, UiContext is null and searches run synchronously.
/// </summary>
class CodeMapView2 : ICodeMapWindow
{
    public readonly IGraphDocumentWindowPane Document;
    /// <summary>
    /// Holds 0 or 1. FocusManually toggles it with Interlocked so that only one background search
    /// runs per view.
    /// </summary>
    internal int SearchActive;
    public readonly CodeMapController Owner;
    internal readonly SynchronizationContext UiContext;

    public CodeMapView2(IGraphDocumentWindowPane document, CodeMapController owner)
    {
        Document = document;
        Owner = owner;
        UiContext = SynchronizationContext.Current;
    }

    /// <summary>
    /// Works on a copy of the document graph so the backend can add nodes and links off the UI
    /// thread. Selected nodes are looked up by id in the copy, so the transaction's SelectedNodes
    /// point into the copy, not the live document.
    /// </summary>
    public IOwnedCodeMapTransaction BeginTransaction()
    {
        var graph = Document.Graph.Copy();

        var nodes = (from n in Document.Selection where n is GraphNode select (ICodeMapNode)new CodeMapNode(graph.Nodes.Get((n as GraphNode).Id))).ToArray();
        return new CodeMapSearchResult(this, graph, nodes);
    }

    public ICodeMapNode[] SelectedNodes
    {
        get
        {
            return (from n in Document.Selection where n is GraphNode select (ICodeMapNode)new CodeMapNode((GraphNode)n)).ToArray();
        }
    }

    /// <summary>
    /// Collects the distinct node types of selected nodes whose Language parses to this provider's
    /// ProviderId. Nodes without a language or from another provider are skipped. The dictionary
    /// acts as a set, so selecting two methods and one class yields Method and Type.
    /// </summary>
    public IEnumerable<CodeMapNodeType> SelectedCategories
    {
        get
        {
            var types = new Dictionary<CodeMapNodeType, bool>();
            foreach (var n in from n in Document.Selection where n is GraphNode select n)
            {
                string lang = (n as GraphNode)[DgmlProperties.Language] as string;
                Guid guid;
                if (lang == null || !Guid.TryParse(lang, out guid) || guid != Owner.ProviderId)
                    continue;

                types[CodeMapController.GetNodeCategory(n as GraphNode)] = true;
            }
            return types.Keys;
        }
    }

    /// <summary>
    /// Codepath of the node currently flagged as the cursor location, or null. It lets
    /// SetCursorLocation clear the previous flag and ignore repeated calls with the same path.
    /// </summary>
    string m_CurrentCursorNode;
    /// <summary>
    /// Moves the IsCursorLocation flag from the previous node to the node for codePath. A null
    /// codePath only clears the old flag. Paths with no node in the graph are ignored, but they are
    /// still remembered.
    /// </summary>
    internal void SetCursorLocation(string codePath)
    {
        if (m_CurrentCursorNode == codePath)
            return;
        try
        {
            if (m_CurrentCursorNode != null)
            {
                GraphNode oldNode = Document.Graph.Nodes.Get(CodeMapController.EncodeNodeId(m_CurrentCursorNode));
                if (oldNode != null)
                    oldNode[GraphObjectExtensions.IsCursorLocation] = false;
            }

            if (codePath != null)
            {
                GraphNode newNode = Document.Graph.Nodes.Get(CodeMapController.EncodeNodeId(codePath));
                if (newNode != null)
                    newNode[GraphObjectExtensions.IsCursorLocation] = true;
            }
            // Updated only on success. After an exception the old path stays remembered, so the
            // next call with the same path is not skipped.
            m_CurrentCursorNode = codePath;
        }
        catch (Exception ex)
        {
            Owner.ReportError(ex);
        }
    }
}

/// <summary>
/// A pending batch of changes against a graph copy. Nodes and links accumulate in m_newNodes until
/// Complete merges them into the live document.
/// </summary>
class CodeMapSearchResult : IOwnedCodeMapTransaction
{
    private Microsoft.VisualStudio.GraphModel.Graph m_newNodes;
    private ICodeMapNode[] m_selectedNodes;
    private CodeMapView2 m_view;
    /// <summary>
    /// Set by Complete so that a second call does not merge again.
    /// </summary>
    private bool m_isMerged;
    private string m_infoMessage;

    public CodeMapSearchResult(CodeMapView2 view, Microsoft.VisualStudio.GraphModel.Graph newNodes, ICodeMapNode[] selectedNodes)
    {
        m_view = view;
        m_newNodes = newNodes;
        m_selectedNodes = selectedNodes;
    }

    public ICodeMapNode[] SelectedNodes
    {
        get
        {
            return m_selectedNodes;
        }
    }

    public ICodeMapNode FindNode(string codepath)
    {
        GraphNode newNode = m_newNodes.Nodes.Get(CodeMapController.EncodeNodeId(codepath));
        if (newNode == null)
            return null;
        return new CodeMapNode(newNode);
    }

    public ICodeMapNode CreateNode(string codepath)
    {
        // The new node is tagged with this provider's id so that SelectedCategories recognises it
        // once it has been merged.
        GraphNode newNode = m_newNodes.Nodes.CreateNew(CodeMapController.EncodeNodeId(codepath));
        var ret = new CodeMapNode(newNode);
        ret.LanguageID = m_view.Owner.ProviderId;
        m_newNodes.Nodes.Add(newNode);
        return ret;
    }

    /// <summary>
    /// Must run on the UI thread, which FocusManually ensures through UiContext.Post. The merge is
    /// wrapped in an update labelled "CodeDB search" and added to undo history. The info message,
    /// if one was set, is shown afterwards as an info bar.
    /// </summary>
    public void Complete()
    {
        if (m_isMerged)
            return;

        using (var t = m_view.Document.Graph.BeginUpdate(new object(), "CodeDB search", UndoOption.Add))
        {
            m_view.Document.Graph.Merge(m_newNodes);
            t.Complete();
        }

        if (m_infoMessage != null)
            m_view.Document.ShowInfoBar(new Microsoft.VisualStudio.Progression.StandardInfoBar(m_infoMessage));
        m_isMerged = true;
    }

    /// <summary>
    /// Maps the link type to a standard DGML link category, with Overrides recorded as Implements.
    /// Both arguments must be CodeMapNode instances; otherwise the as-cast yields null and
    /// accessing Node throws.
    /// </summary>
    public void CreateLinkIfMissing(ICodeMapNode from, ICodeMapNode to, CodeMapLinkType type)
    {
        GraphCategory category;
        switch (type)
        {
            case CodeMapLinkType.Calls:
                category = LinkCategories.Calls;
                break;
            case CodeMapLinkType.Contains:
                category = LinkCategories.Contains;
                break;
            case CodeMapLinkType.InheritsFrom:
                category = LinkCategories.InheritsFrom;
                break;
            case CodeMapLinkType.ReferencesData:
                category = LinkCategories.FieldReference;
                break;
            case CodeMapLinkType.Overrides:
                category = LinkCategories.Implements;
                break;
            default:
                throw new ArgumentException("Unsupported link type");
        }

        // GetOrCreate reuses an existing link with the same endpoints and category, so repeated
        // calls for the same pair add no duplicate.
        m_newNodes.Links.GetOrCreate((from as CodeMapNode).Node, (to as CodeMapNode).Node, "", category);
        // A Contains link turns the source node into a group that is shown expanded, so the
        // contained nodes appear inside it.
        if (type == CodeMapLinkType.Contains)
            (from as CodeMapNode).Node.SetValue("Group", GraphGroupStyle.Expanded);
    }

    public void SetInfoText(string msg)
    {
        m_infoMessage = msg;
    }

    /// <summary>
    /// Includes every node in the copy, including those that were already in the document when the
    /// transaction began.
    /// </summary>
    public ICodeMapNode[] GetAllGraphNodes()
    {
        return (from n in m_newNodes.Nodes select new CodeMapNode(n)).ToArray();
    }
}

/// <summary>
/// Shows a backend command's progress in the document window's embedded progress control.
/// ReportProgress is called from the worker thread and posts each update to the UI context.
/// </summary>
class ProgressReporter2 : ICodeMapProgress
{
    private IGraphDocumentWindowPane m_DocumentWindow;
    private Microsoft.VisualStudio.Progression.ProgressTask m_embeddedTask;
    private SynchronizationContext m_MainThread;
    private ICodeMapCommand m_command;
    private string m_query;

    public ProgressReporter2(IGraphDocumentWindowPane documentWindow, SynchronizationContext mainThread, ICodeMapCommand command)
    {
        m_DocumentWindow = documentWindow;
        m_MainThread = mainThread;
        m_command = command;
        m_query = command.ProgressOpName;
    }

    /// <summary>
    /// Called on the UI thread once the command has returned. It closes the indicator only if the
    /// indicator was initialized.
    /// </summary>
    internal void CompleteProgress()
    {
        if (m_DocumentWindow.EmbeddedProgressIndicator.Initialized)
        {
            m_DocumentWindow.EmbeddedProgressIndicator.CompleteTask("");
            m_DocumentWindow.EmbeddedProgressIndicator.Uninitialize();
        }
    }

    /// <summary>
    /// Cancel action of the progress task; it asks the running command to abort.
    /// </summary>
    void EmbeddedTaskAction(IProgressUIController controller)
    {
        m_command.Abort();
    }

    /// <summary>
    /// A value in [0, 1] is shown as a percentage, and anything else, such as -1, makes the bar
    /// indeterminate. For example, 0.25 sets isPercentage to true and calls SetPercentage(0, 0.25).
    /// </summary>
    private void SetEmbeddedProgress(string status, double progress)
    {
        bool isPercentage = progress >= 0 && progress <= 1.0;

        // Runs on the first report only. It replaces any indicator still initialized from an
        // earlier search, marking that search's step as failed before uninitializing it.
        if (m_embeddedTask == null)
        {
            m_embeddedTask = new Microsoft.VisualStudio.Progression.ProgressTask(m_query, new string[] { m_command.ProgressOpName }, EmbeddedTaskAction);
            if (m_DocumentWindow.EmbeddedProgressIndicator.Initialized)
            {
                m_DocumentWindow.EmbeddedProgressIndicator.SetStepResult(0, Microsoft.VisualStudio.Progression.StepResult.Failure);
                m_DocumentWindow.EmbeddedProgressIndicator.CompleteTask("");
                m_DocumentWindow.EmbeddedProgressIndicator.Uninitialize();
            }

            // The first report decides the initial mode; later reports only toggle
            // IsIndeterminate. A single block of 1.0 means one step covers the whole bar.
            m_DocumentWindow.EmbeddedProgressIndicator.Initialize(Microsoft.VisualStudio.Progression.ProgressControlFormFactor.InTab, isPercentage, m_embeddedTask);
            m_DocumentWindow.EmbeddedProgressIndicator.SetPercentageBlocks(new double[] { 1.0 });
            m_DocumentWindow.EmbeddedProgressIndicator.SetStepResult(0, Microsoft.VisualStudio.Progression.StepResult.Success);
            m_DocumentWindow.EmbeddedProgressIndicator.CurrentStep = 0;
        }

        m_DocumentWindow.EmbeddedProgressIndicator.IsIndeterminate = !isPercentage;
        if (isPercentage)
            m_DocumentWindow.EmbeddedProgressIndicator.SetPercentage(0, progress);

        m_DocumentWindow.EmbeddedProgressIndicator.SetSubStatus(status == null ? "" : status);
    }

    /// <summary>
    /// Post returns without waiting, so the worker thread never blocks on UI updates.
    /// </summary>
    public void ReportProgress(string status, double progress)
    {
        m_MainThread.Post((x) =>
        {
            SetEmbeddedProgress(status, progress);
        }, null);
    }
}

public class CodeMapController : ICodeMapProvider, IGraphDocumentNotify
{
    /// <summary>
    /// Id of the main code map menu command, taken from the backend. Sub commands use consecutive
    /// ids after it.
    /// </summary>
    private readonly CommandID CodeMapCommandID;
    private readonly CodeMapGoToHandler m_expandedSymbols;
    private readonly ICodeMapCommand[] m_symbols;
    public readonly Guid ProviderId;
    private IServiceProvider m_IDEServices;
    private readonly NonFatalExceptionHandler m_nonFatalExceptionOutput;
    private IGraphDocumentManager m_documentManager;
    /// <summary>
    /// Maps each window to one view. Entries are added when a document is created or in
    /// CreateOrGetCodeMapForCurrentProject, and removed when the document closes.
    /// </summary>
    private Dictionary<IGraphDocumentWindowPane, CodeMapView2> m_controllers = new Dictionary<IGraphDocumentWindowPane, CodeMapView2>();

    /// <summary>
    /// Reuses the most recently activated graph window. If there is none, it creates a new DGML
    /// document and seeds it with the standard template from the architecture explorer package,
    /// provided that assembly is already loaded.
    /// </summary>
    public ICodeMapWindow CreateOrGetCodeMapForCurrentProject()
    {
        var window = m_documentManager.MostRecentlyActivated;
        if (window == null)
        {
            window = m_documentManager.CreateNewDgmlDocument("DravidorCodeMap.dgml");

            try
            {
                window.BeginIgnoreLayoutChanges();
                Assembly architectureExplorerPackageAssembly =
                    AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault((asm) => asm.FullName.StartsWith("Microsoft.VisualStudio.ArchitectureExplorerPackage"));
                if (architectureExplorerPackageAssembly != null)
                {
                    using (Stream stream = architectureExplorerPackageAssembly.GetManifestResourceStream("Microsoft.VisualStudio.Progression.Resources.StandardTemplate.dgml"))
                    {
                        Microsoft.VisualStudio.GraphModel.Graph templateGraph = Microsoft.VisualStudio.GraphModel.Graph.Load(stream, new[] { DgmlCommonSchema.Schema });
                        window.Graph.Merge(templateGraph);
                    }
                }

                // Make sure schema exists even if template isn't found or fails to load
                window.Graph.AddSchema(DgmlCommonSchema.Schema);
            }
            catch
            {
                // Avoid any exceptions trying to initialize the template graph and move on if we can't
            }
            finally
            {
                window.EndIgnoreLayoutChanges();
            }
        }

        window.Show();
        CodeMapView2 ret;
        // A window that received no view at creation, for example because its menu command already
        // existed, gets one here.
        if (!m_controllers.TryGetValue(window, out ret))
            m_controllers[window] = ret = new CodeMapView2(window, this);
        return ret;
    }

    /// <summary>
    /// Registers the open action handler and the status subscription first, then requires the
    /// document manager. Windows that are already open are treated as newly created so they also
    /// get the menu command.
    /// </summary>
    public CodeMapController(IServiceProvider oleInterop, Guid packageId, ICodeMapBackend backend, NonFatalExceptionHandler exceptionHandler)
    {
        CodeMapCommandID = new CommandID(backend.CommandSetGuid, backend.CommandId);
        m_nonFatalExceptionOutput = exceptionHandler;
        Microsoft.VisualStudio.Progression.Actions.Open.ActionHandlers.Add(new ActionHandler(CreateCodeMap));
        m_expandedSymbols = backend.ActivationHandler;
        m_symbols = backend.Commands;
        ProviderId = packageId;
        m_IDEServices = oleInterop;
        backend.StatusChanged += new Action<string>(SetEntityAtCursorLocation);

        IGraphDocumentManager manager = oleInterop.GetService(typeof(IGraphDocumentManager)) as IGraphDocumentManager;
        m_documentManager = manager;
        if (manager == null)
            throw new Exception("Failed to get an instance of IGraphDocumentManager");
        manager.AdviseGraphDocumentEvents(this);
        foreach (var window in manager.Windows)
            OnGraphDocumentCreated(window);
    }

    /// <summary>
    /// Open action handler: passes the input nodes to the backend activation handler. The nodes are
    /// marked handled only if the handler returns true; otherwise they are left for other handlers.
    /// </summary>
    private void CreateCodeMap(ActionContext ctxt)
    {
        if (m_expandedSymbols != null)
        {
            var se = m_expandedSymbols;
            ICodeMapNode[] arr = ctxt.InputNodes.Select(n => new CodeMapNode(n)).ToArray();
            if (se(arr))
            {
                foreach (var n in ctxt.InputNodes)
                    ctxt.AddHandled(n);
            }
        }
    }

    public void OnGraphDocumentClosed(IGraphDocumentWindowPane window)
    {
        m_controllers.Remove(window);
    }

    /// <summary>
    /// Returns the type of the first matching category in the node's category order. A null node or
    /// no match gives Unknown.
    /// </summary>
    internal static CodeMapNodeType GetNodeCategory(GraphNode node)
    {
        if (node == null)
            return CodeMapNodeType.Unknown;
        foreach (var c in node.Categories)
        {
            if (c.Id == NodeCategories.Method.Id)
                return CodeMapNodeType.Method;
            if (c.Id == NodeCategories.Field.Id)
                return CodeMapNodeType.Data;
            if (c.Id == NodeCategories.Class.Id)
                return CodeMapNodeType.Type;
        }
        return CodeMapNodeType.Unknown;
    }

    /// <summary>
    /// Order matters: "&amp;" is escaped first so that the "&amp;" introduced by later entries is
    /// not escaped again, and decoding walks the list in reverse. For example, "f(a&amp;b)" encodes
    /// to "(f&amp;leftb;a&amp;amp;b&amp;rightb;)" and decodes back to "f(a&amp;b)".
    /// </summary>
    private static readonly List<KeyValuePair<string, string>> EscapedStrings = new List<KeyValuePair<string, string>>
     {
            new KeyValuePair<string, string>("&", "&amp;"),
            new KeyValuePair<string, string>("@", "&at;"),
            new KeyValuePair<string, string>("<", "&lt;"),
            new KeyValuePair<string, string>(">", "&gt;"),
            new KeyValuePair<string, string>("(", "&leftb;"),
            new KeyValuePair<string, string>(")", "&rightb;"),
     };

    public static string EncodeNodeId(string text)
    {
        foreach (var kx in EscapedStrings)
            text = text.Replace(kx.Key, kx.Value);
        // Parentheses in the body are escaped, so the wrapping pair is the only raw parentheses in
        // the id.
        return "(" + text + ")";
    }

    public static string DecodeNodeId(string text)
    {
        // Trim strips the wrapping parentheses. The escaped body starts and ends with no raw
        // parenthesis, so only the wrapper is removed.
        text = text.Trim(new[] { '(', ')' });
        foreach (var x in EscapedStrings.Reverse<KeyValuePair<string, string>>())
            text = text.Replace(x.Value, x.Key);
        return text;
    }

    /// <summary>
    /// Adds the code map menu command to a window. No command or view is registered when the window
    /// has no IMenuCommandService, when the command id already exists there, or when the backend
    /// has no commands. Errors go to ReportError instead of propagating.
    /// </summary>
    public void OnGraphDocumentCreated(IGraphDocumentWindowPane window)
    {
        try
        {
            IMenuCommandService mcs = ((IServiceProvider)window).GetService(typeof(IMenuCommandService)) as IMenuCommandService;
            if (mcs == null)
                return;
            if (mcs.FindCommand(CodeMapCommandID) != null)
                return;
            if (m_symbols == null)
                return;

            var controller = new CodeMapView2(window, this);
            m_controllers[window] = controller;
            CodeMapMenuCommand cmd = new CodeMapMenuCommand(CodeMapCommandID, controller, mcs);
            try
            {
                mcs.AddCommand(cmd);
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }
        catch (Exception ex)
        {
            ReportError(ex);
        }
    }

    internal object GetService2(Type serviceType)
    {
        return m_IDEServices.GetService(serviceType);
    }

    /// <summary>
    /// Errors are dropped if no handler was supplied.
    /// </summary>
    internal void ReportError(Exception ex)
    {
        if (m_nonFatalExceptionOutput != null)
            m_nonFatalExceptionOutput(ex, true);
    }

    public void SetEntityAtCursorLocation(string codepath)
    {
        // ToArray snapshots the views so the loop is unaffected if the dictionary changes during
        // it.
        foreach (var c in m_controllers.Values.ToArray())
            c.SetCursorLocation(codepath);
    }

    private class CodeMapMenuCommand : OleMenuCommand
    {
        private readonly CodeMapView2 m_view;
        private IMenuCommandService m_mcs;
        private ICodeMapCommand m_hint;
        /// <summary>
        /// Selection types from the last status query. They let OnBeforeQueryStatus skip rebuilding
        /// when the selection types have not changed.
        /// </summary>
        private List<CodeMapNodeType> currentSymbols = new List<CodeMapNodeType>();
        /// <summary>
        /// Sub commands currently registered for the second and later candidate commands.
        /// </summary>
        private List<CodeMapSubMenuCommand> multipleSymbols = new List<CodeMapSubMenuCommand>();

        public CodeMapMenuCommand(CommandID id, CodeMapView2 view, IMenuCommandService mcs)
            : base(new EventHandler(OnClick), id)
        {
            m_view = view;
            m_mcs = mcs;
            BeforeQueryStatus += new EventHandler(OnBeforeQueryStatus);
            // Hidden until a status query finds a backend command that matches the selection.
            Enabled = Visible = false;
        }

        /// <summary>
        /// Runs before the menu is shown and picks the backend commands whose SupportedNodeTypes
        /// share at least one type with the selection. The first candidate supplies this command's
        /// text and action. Each further candidate becomes a sub command with id CommandID.ID + 1,
        /// + 2 and so on; for example, three candidates give the main command plus sub commands at
        /// ID+1 and ID+2.
        /// </summary>
        private void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            var selectedSymbols = m_view.SelectedCategories ?? new List<CodeMapNodeType>();
            if (currentSymbols.SequenceEqual(selectedSymbols))
                return;
            currentSymbols.Clear();
            currentSymbols.AddRange(selectedSymbols);

            List<ICodeMapCommand> candidates = new List<ICodeMapCommand>();
            foreach (var h in m_view.Owner.m_symbols)
            {
                var hintTypes = h.SupportedNodeTypes;
                bool hasType = false;
                if (hintTypes != null)
                {
                    foreach (var s in selectedSymbols)
                    {
                        if (hintTypes.Contains(s))
                        {
                            hasType = true;
                            break;
                        }
                    }
                }

                if (hasType)
                    candidates.Add(h);
            }

            // Old sub commands are removed before new ones are added, so the same ids can be
            // registered again.
            foreach (var cmd in multipleSymbols)
                m_mcs.RemoveCommand(cmd);
            multipleSymbols.Clear();

            if (candidates.Count == 0)
            {
                Enabled = Visible = false;
                m_hint = null;
            }
            else
            {
                var selectedNodes = m_view.SelectedNodes;
                m_hint = candidates[0];
                Text = candidates[0].GetName(selectedNodes);
                Enabled = Visible = true;
                int i = 1;
                foreach (var h in candidates.Skip(1))
                {
                    var newCmd = new CodeMapSubMenuCommand(new CommandID(CommandID.Guid, CommandID.ID + i++), m_view, h)
                    {
                        Visible = true,
                        Enabled = true,
                        Text = h.GetName(selectedNodes)
                    };
                    try
                    {
                        m_mcs.AddCommand(newCmd);
                        // A sub command is tracked only if AddCommand succeeded, so a failed one
                        // is never later passed to RemoveCommand.
                        multipleSymbols.Add(newCmd);
                    }
                    catch (Exception ex)
                    {
                        m_view.Owner.ReportError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs a command against a fresh transaction. Without a UI context, it runs synchronously
        /// and merges immediately. Otherwise the busy flag is set atomically, and a second request
        /// shows a warning and discards its transaction. The command runs on a new thread, and the
        /// merge and progress completion are posted back to the UI thread.
        /// </summary>
        private static void FocusManually(ICodeMapCommand command, CodeMapView2 view)
        {
            if (command == null)
                return;
            var searchResult = view.BeginTransaction();

            if (view.UiContext == null)
            {
                command.Invoke(searchResult, null);
                searchResult.Complete();
                return;
            }

            var progressReporter = new ProgressReporter2(view.Document, view.UiContext, command);

            if (Interlocked.Exchange(ref view.SearchActive, 1) == 1)
            {
                MessageBox.Show("Another CodeMap search is currently active. Please cancel it first before starting another one.",
                    "Clang IntelliSense",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            new Thread(() =>
            {
                try
                {
                    command.Invoke(searchResult, progressReporter);
                    view.UiContext.Post((x) =>
                    {
                        try
                        {
                            progressReporter.CompleteProgress();
                            searchResult.Complete();
                        }
                        catch (Exception ex)
                        {
                            view.Owner.ReportError(ex);
                        }
                        // Cleared even if the merge failed, so that the next search can start.
                        Interlocked.Exchange(ref view.SearchActive, 0);
                    }, null);
                }
                catch (Exception ex)
                {
                    view.Owner.ReportError(ex);
                    // Clears the flag directly when the command throws, because in that case no UI
                    // callback was posted.
                    Interlocked.Exchange(ref view.SearchActive, 0);
                }
            }).Start();
        }

        static void OnClick(object sender, EventArgs e)
        {
            var cmd = (CodeMapMenuCommand)sender;
            FocusManually(cmd.m_hint, cmd.m_view);
        }

        /// <summary>
        /// Behaves like the main command but is bound to one fixed backend command chosen when it
        /// was created.
        /// </summary>
        private class CodeMapSubMenuCommand : OleMenuCommand
        {
            private ICodeMapCommand m_hint;
            private readonly CodeMapView2 m_Window;

            public CodeMapSubMenuCommand(CommandID id, CodeMapView2 view, ICodeMapCommand hint)
                : base(new EventHandler(OnClick), id)
            {
                m_hint = hint;
                m_Window = view;
            }

            static void OnClick(object sender, EventArgs e)
            {
                CodeMapMenuCommand.FocusManually(((CodeMapSubMenuCommand)sender).m_hint, ((CodeMapSubMenuCommand)sender).m_Window);
            }
        }
    }
}
