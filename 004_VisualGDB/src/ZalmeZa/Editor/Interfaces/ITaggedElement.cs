namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// The editor element that shows annotation tags: it follows their link changes and shows
	/// the popups their links ask for.
	/// </summary>
	public interface ITaggedElement
	{
		void OnLinksChanged(AnnotationTag tag);

		void ShowPopup(IClickableCodeAnnotationLink link, PopupArgs request);
	}
}
