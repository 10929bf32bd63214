/*
 * Tool window host that creates and holds one MemoryExplorerController and one DebugTipNotifier
 * for as long as the host lives.
 */
using System;
using System.Linq;

public class MemoryExplorerHost : ToolWindowHostBase
{
public VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController MemoryExplorer = new VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController();
/// <summary>
/// Internal, unlike the public controller field, so only code in this assembly can reach it.
/// </summary>
internal DebugTipNotifier BackendHelper = new DebugTipNotifier();
}
