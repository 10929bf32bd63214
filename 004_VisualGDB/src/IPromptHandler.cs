/// <summary>
/// Answers GDB's questions about loading shared-library symbols; while one is set, GDB stops on
/// library events and loads no symbols on its own.
/// </summary>
public interface IPromptHandler
{
    /// <summary>
    /// Whether the symbols of the shared library just loaded (its path as GDB reports it) are
    /// loaded.
    /// </summary>
    bool ShouldLoadSymbols(string libraryPath);
}
