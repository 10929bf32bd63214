using Dravidor.GUI.WPF.Basics;

/// <summary>
/// The load state of a project: its mode, the status shown while it loads, and whether the code
/// model was just replaced by a new one (then the IntelliSense files already open are matched to
/// the new model by content, not only by path).
/// </summary>
public struct ProjectLoadState
{
    public readonly NodeMode Mode;
    public readonly BasicStatusMessage Status;
    public readonly bool IsModelUpdate;

    /// <summary>
    /// Set while the IDE closes the project (CMakeProjectModel.Dispose): the project node then
    /// creates no more items on demand.
    /// </summary>
    public readonly bool IsUnloading;

    public ProjectLoadState(NodeMode mode, BasicStatusMessage status)
    {
        Mode = mode;
        Status = status;
        IsModelUpdate = false;
        IsUnloading = false;
    }

    public ProjectLoadState(NodeMode mode, bool isModelUpdate)
    {
        Mode = mode;
        Status = null;
        IsModelUpdate = isModelUpdate;
        IsUnloading = false;
    }

    public static ProjectLoadState Create(NodeMode mode) => new ProjectLoadState(mode, false);

    ProjectLoadState(NodeMode mode, BasicStatusMessage status, bool isUnloading)
        : this(mode, status)
    {
        IsUnloading = isUnloading;
    }

    /// <summary>
    /// The state of a project that is being closed: its mode stays, no status is shown.
    /// </summary>
    public static ProjectLoadState Unloading(NodeMode mode) => new ProjectLoadState(mode, null, true);
}
