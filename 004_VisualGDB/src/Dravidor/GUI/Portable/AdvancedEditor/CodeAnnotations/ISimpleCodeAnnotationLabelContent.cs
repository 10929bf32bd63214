namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	/// <summary>
	/// Content shown inside a SimpleCodeAnnotationLabel's button; the label runs
	/// HandleClickOrThrow when the button is clicked and reports what it throws.
	/// </summary>
	public interface ISimpleCodeAnnotationLabelContent
	{
		void HandleClickOrThrow();
	}
}
