/// <summary>
/// Empty internal class with only a parameterless constructor.
/// </summary>
internal class NodeHelper {
    public NodeHelper() {
    }
}
