/// <summary>
/// An object tracked in a document by two anchors: where it starts and where it ends.
/// </summary>
public interface TrackableBase
{
	AnnotationEntry StartAnchor { get; }

	AnnotationEntry EndAnchor { get; }
}
