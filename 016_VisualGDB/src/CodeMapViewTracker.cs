using System;
using System.Collections.Generic;

/// <summary>
/// The code map view now active (PathUtilities2.CodeMapViews): the code-map commands subscribe and
/// hear each change of the active view; null when no code map is shown.
/// </summary>
public class CodeMapViewTracker
{
    readonly List<Action<CodeMapView>> _Handlers = new List<Action<CodeMapView>>();
    CodeMapView _Active;

    /// <summary>
    /// The handler is also called at once with the view active now.
    /// </summary>
    public void Subscribe(Action<CodeMapView> handler)
    {
        lock (_Handlers)
            _Handlers.Add(handler);
        handler(_Active);
    }

    public void SetActiveView(CodeMapView view)
    {
        Action<CodeMapView>[] handlers;
        lock (_Handlers)
        {
            if (view == _Active)
                return;
            _Active = view;
            handlers = _Handlers.ToArray();
        }
        foreach (var h in handlers)
            h(view);
    }
}
