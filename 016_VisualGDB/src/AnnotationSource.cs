/// <summary>
/// Code annotations of a source file, published to the over-line adornments.
/// </summary>
public interface AnnotationSource
{
}
