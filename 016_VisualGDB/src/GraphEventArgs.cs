using System;

/// <summary>
/// A change of the graph that a code map view shows; GraphLoaded when a new graph was opened in it.
/// </summary>
public class GraphEventArgs : EventArgs
{
    public class GraphLoaded : GraphEventArgs
    {
        public readonly CodeMapView.Graph Graph;

        public GraphLoaded(CodeMapView.Graph graph)
        {
            Graph = graph;
        }
    }
}
