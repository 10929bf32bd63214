namespace GardaTec.Editor
{
	/// <summary>
	/// A classified range of a document line that the editor can show as a link
	/// (TagBasedLinkSource): its two anchors, and the token type whose brush underlines it.
	/// </summary>
	public interface TokenSpan : TrackableBase
	{
		IColorMappable ClassificationKey { get; }
	}
}
