/*
 * Reads node values for one update pass, refreshing each node with UpdateState in FreezeWatches
 * mode before its first read unless MarkUpdated already recorded it.
 */
using System.Collections.Generic;
using VisualGDBExtensibility.LiveWatch;
using System;

internal class LiveWatchUpdateTracker
{
  HashSet<ILiveWatchNode> updatedNodes = new HashSet<ILiveWatchNode>();

  public void MarkUpdated(ILiveWatchNode node) { this.updatedNodes.Add(node); }
  public LiveVariableValue GetValue(IScalarLiveWatchNode node)
  {
    if (!this.updatedNodes.Contains(node))
    {
      try
      {
        node.UpdateState(new LiveWatchUpdateContext(LiveWatchUpdateMode.FreezeWatches, false));
      }
      catch (Exception ex)
      {
        Diagnostics2.Log.Error(ex, "failed to update live watch node");
      }
      // Marked even when UpdateState throws, so a failing node is tried once per tracker.
      this.updatedNodes.Add(node);
    }
    return node.RawValue;
  }
}
