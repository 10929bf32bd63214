using System.Collections.Concurrent;

/// <summary>
/// Values worked out once for a project configuration and shared by the copies of its context
/// (ProjectConfiguration.SharedState); applying an edit to the configuration clears them.
/// </summary>
internal class SharedCache : ConcurrentDictionary<string, object>
{
}
