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

    public ProjectLoadState(NodeMode mode, BasicStatusMessage status)
    {
        Mode = mode;
        Status = status;
        IsModelUpdate = false;
    }

    public ProjectLoadState(NodeMode mode, bool isModelUpdate)
    {
        Mode = mode;
        Status = null;
        IsModelUpdate = isModelUpdate;
    }

    public static ProjectLoadState Create(NodeMode mode) => new ProjectLoadState(mode, false);
}
