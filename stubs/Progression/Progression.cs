// Stand-in for the IDE's graph-document interfaces (namespace Microsoft.VisualStudio.Progression):
// the graph document windows and their manager, the progress indicator embedded in a graph
// window, its info bars and the "open" action that graph nodes are expanded through. Only the
// members that part 016's CodeMapController calls; the IDE's graph documents implement them.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.GraphModel;

namespace Microsoft.VisualStudio.Progression
{
    /// <summary>
    /// An open graph (.dgml) document window.
    /// </summary>
    public interface IGraphDocumentWindowPane
    {
        Graph Graph { get; }

        /// <summary>
        /// The selected graph objects (nodes and links).
        /// </summary>
        IEnumerable<GraphObject> Selection { get; }

        IEmbeddedProgressIndicator EmbeddedProgressIndicator { get; }

        void ShowInfoBar(StandardInfoBar infoBar);

        void BeginIgnoreLayoutChanges();

        void EndIgnoreLayoutChanges();

        void Show();
    }

    /// <summary>
    /// The IDE's graph documents: the open windows, the one used last, and new ones.
    /// </summary>
    public interface IGraphDocumentManager
    {
        IGraphDocumentWindowPane MostRecentlyActivated { get; }

        IEnumerable<IGraphDocumentWindowPane> Windows { get; }

        IGraphDocumentWindowPane CreateNewDgmlDocument(string fileName);

        void AdviseGraphDocumentEvents(IGraphDocumentNotify sink);
    }

    /// <summary>
    /// Told when graph document windows open and close.
    /// </summary>
    public interface IGraphDocumentNotify
    {
        void OnGraphDocumentCreated(IGraphDocumentWindowPane window);

        void OnGraphDocumentClosed(IGraphDocumentWindowPane window);
    }

    /// <summary>
    /// The progress bar inside a graph window, with steps, percentages and a sub-status line.
    /// </summary>
    public interface IEmbeddedProgressIndicator
    {
        bool Initialized { get; }

        int CurrentStep { get; set; }

        bool IsIndeterminate { get; set; }

        void Initialize(ProgressControlFormFactor formFactor, bool showPercentage, ProgressTask task);

        void SetPercentageBlocks(double[] blocks);

        void SetPercentage(int step, double percentage);

        void SetStepResult(int step, StepResult result);

        void SetSubStatus(string status);

        void CompleteTask(string message);

        void Uninitialize();
    }

    /// <summary>
    /// What the user can do to a running task from its progress indicator (cancel it).
    /// </summary>
    public interface IProgressUIController
    {
    }

    public enum ProgressControlFormFactor
    {
        InTab,
    }

    public enum StepResult
    {
        Success,
        Failure,
    }

    /// <summary>
    /// A task shown by a progress indicator: its title, its steps, and what cancelling it does.
    /// </summary>
    public class ProgressTask
    {
        public readonly string Title;
        public readonly string[] Steps;
        public readonly Action<IProgressUIController> CancelAction;

        public ProgressTask(string title, string[] steps, Action<IProgressUIController> cancelAction)
        {
            Title = title;
            Steps = steps;
            CancelAction = cancelAction;
        }
    }

    /// <summary>
    /// A message shown in a bar at the top of a graph window.
    /// </summary>
    public class StandardInfoBar
    {
        public readonly string Message;

        public StandardInfoBar(string message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// One run of a graph action: the nodes it is run on, and the ones a handler took care of.
    /// </summary>
    public class ActionContext
    {
        readonly List<GraphNode> _Handled = new List<GraphNode>();

        public ActionContext(IEnumerable<GraphNode> inputNodes)
        {
            InputNodes = inputNodes;
        }

        public IEnumerable<GraphNode> InputNodes { get; }

        public IEnumerable<GraphNode> HandledNodes => _Handled;

        public void AddHandled(GraphNode node)
        {
            _Handled.Add(node);
        }
    }

    /// <summary>
    /// A handler registered for a graph action.
    /// </summary>
    public class ActionHandler
    {
        public readonly Action<ActionContext> Handler;

        public ActionHandler(Action<ActionContext> handler)
        {
            Handler = handler;
        }
    }

    /// <summary>
    /// A graph action with the handlers that run it.
    /// </summary>
    public class GraphAction
    {
        public readonly List<ActionHandler> ActionHandlers = new List<ActionHandler>();

        /// <summary>
        /// Runs the handlers in turn until every node is handled.
        /// </summary>
        public void Run(ActionContext context)
        {
            foreach (var handler in ActionHandlers.ToArray())
                handler.Handler(context);
        }
    }

    /// <summary>
    /// The actions of graph documents: Open runs when the user opens (expands) nodes.
    /// </summary>
    public static class Actions
    {
        public static readonly GraphAction Open = new GraphAction();
    }
}
