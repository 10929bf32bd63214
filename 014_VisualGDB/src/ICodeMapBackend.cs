/*
 * Exposes a code map's root node, links, depth and node limits, readiness, and string
 * status-change events.
 */
using System;

public interface ICodeMapBackend
{
  CodeMapNodeInfo RootNode { get; }
  CodeMapLink[] Links { get; }
  Guid BackendId { get; }
  int MaxDepth { get; }
  int NodeCount { get; }
  bool IsReady { get; }
  event Action<string> StatusChanged;
}
