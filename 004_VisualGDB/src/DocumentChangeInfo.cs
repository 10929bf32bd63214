/// <summary>
/// Where one visible line of an editor document stands in the element that hosts a document view:
/// the line (zero-based), its top and its height in the host's coordinates.
/// </summary>
public struct DocumentChangeInfo
{
    public int Line;
    public double Top;
    public double Height;
}
