/// <summary>
/// What the kinds of CMake project derived from this one (ESP-IDF, nRF Connect, Pico SDK) reach of
/// its state: the context (toolchain, build host, subsystems) that the project was last
/// configured in, and the project's main node in the tree, which such a kind makes itself when it
/// updates the target model.
/// </summary>
internal partial class CMakeProject
{
    protected PathSegments Context => m_Context;

    protected AnalysisResult RootNode
    {
        get => m_RootNode;
        set
        {
            m_RootNode = value;
            OnRootNodeReplaced();
        }
    }

    /// <summary>
    /// Set by the embedded kinds (ESP-IDF, nRF Connect, Pico SDK) when they are made; the copies
    /// of the kinds name it ForceBuildBeforeDebug (nRF Connect), UsePIO (Pico SDK) and b4
    /// (ESP-IDF); no file in any part reads it.
    /// </summary>
    protected bool ForceBuildBeforeDebug;
}
