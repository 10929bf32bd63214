namespace BSPEngine
{
    /// <summary>
    /// Marks the debug context that a project type hands to its debug settings pages; the pages
    /// test for the more specific interfaces that extend it.
    /// </summary>
    public interface IAdvancedProjectDebugContext
    {
    }
}
