namespace BSPEngine
{
    /// <summary>
    /// Marks what a project type offers its debug method while a session runs (the Vitis project's
    /// debug context is one); the debug method tests for the interfaces of the project type.
    /// </summary>
    public interface IAdvancedProjectDebugService
    {
    }
}
