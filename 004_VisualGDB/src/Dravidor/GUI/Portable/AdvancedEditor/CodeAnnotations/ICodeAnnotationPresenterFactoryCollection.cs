namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	/// <summary>
	/// Where presenter factories are registered; earlier registrations take priority.
	/// </summary>
	public interface ICodeAnnotationPresenterFactoryCollection
	{
		void RegisterFactory(ICodeAnnotationPresenterFactory factory);
	}
}
