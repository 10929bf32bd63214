namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// A code annotation attached to a line (IInstructionNode.GetSpans): its clickable links. The
	/// editor's presenter of the annotation is its LinkContainer and is told when the links
	/// change.
	/// </summary>
	public class AnnotationTag : LineElement2
	{
		IClickableCodeAnnotationLink[] _Link;

		public AnnotationTag(IClickableCodeAnnotationLink[] link)
		{
			_Link = link;
		}

		public IClickableCodeAnnotationLink[] Link
		{
			get => _Link;
			set
			{
				_Link = value;
				LinkContainer?.OnLinksChanged(this);
			}
		}

		public ITaggedElement LinkContainer { get; set; }
	}
}
