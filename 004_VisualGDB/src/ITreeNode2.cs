/// <summary>
/// Tree node with a label, a tag object, a child array and an activation action.
/// </summary>
public interface ITreeNode2
{
    string Label { get; }

    object Tag { get; }

    ITreeNode2[] Children { get; }

    void Activate();
}
