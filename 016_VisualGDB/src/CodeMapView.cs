using System;
using System.Collections.Generic;
using GalleRio;

/// <summary>
/// A code map window as the code-sense service follows it: the graph it shows and the handlers told
/// when that graph changes.
/// </summary>
public class CodeMapView
{
    /// <summary>
    /// The graph shown in the view; its root node names the map.
    /// </summary>
    public class Graph
    {
        public readonly ICodeMapNode Root;

        public Graph(ICodeMapNode root)
        {
            Root = root;
        }
    }

    public class HandlerList
    {
        readonly List<EventHandler<GraphEventArgs>> _Handlers = new List<EventHandler<GraphEventArgs>>();

        public void Add(EventHandler<GraphEventArgs> handler)
        {
            lock (_Handlers)
                _Handlers.Add(handler);
        }

        /// <summary>
        /// Delegates compare by target and method, so a new delegate for the same method removes the
        /// one added before.
        /// </summary>
        public void Remove(EventHandler<GraphEventArgs> handler)
        {
            lock (_Handlers)
                _Handlers.Remove(handler);
        }

        public void Raise(object sender, GraphEventArgs e)
        {
            EventHandler<GraphEventArgs>[] handlers;
            lock (_Handlers)
                handlers = _Handlers.ToArray();
            foreach (var h in handlers)
                h(sender, e);
        }
    }

    Graph _Graph;

    public readonly HandlerList GraphChanged = new HandlerList();

    public CodeMapView(Graph graph)
    {
        _Graph = graph;
    }

    public Graph GetGraph() => _Graph;

    /// <summary>
    /// The view now shows another graph.
    /// </summary>
    public void LoadGraph(Graph graph)
    {
        _Graph = graph;
        GraphChanged.Raise(this, new GraphEventArgs.GraphLoaded(graph));
    }
}
