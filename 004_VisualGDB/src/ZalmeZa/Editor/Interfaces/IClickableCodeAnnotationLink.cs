using Dravidor.ObjectSystem.Keyboard;

namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// A clickable part of a code annotation, shown as its elements.
	/// </summary>
	public interface IClickableCodeAnnotationLink
	{
		IUniversalCodeAnnotationElement[] Elements { get; }

		void HandleClick(PortableKeyModifiers modifiers);
	}
}
