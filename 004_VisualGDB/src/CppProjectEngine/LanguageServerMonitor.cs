namespace CppProjectEngine
{
	/// <summary>
	/// Watches the state of the language server. The engine service owns one instance, and the
	/// status objects of the language service (IObservableLanguageServiceStatus) hand it on to the
	/// status views.
	/// </summary>
	public class LanguageServerMonitor
	{
	}
}
