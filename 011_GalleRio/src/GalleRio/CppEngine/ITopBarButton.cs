/*
 * Declares a top bar control that shows a text label and handles clicks.
 */
namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ITopBarButton : ITopBarControl
	{
		string Text { get; }
		void HandleClick();
	}
}
