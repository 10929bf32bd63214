/// <summary>
/// What an IDE tool window of a debug session (such as the memory explorer) keeps while the
/// session runs; the IDE's active session hands out the one that is in front (ActiveHost).
/// </summary>
public abstract class ToolWindowHostBase
{
}
