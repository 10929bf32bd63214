/*
 * Lets a provider that also gives build settings access offer one high-level tip for a set of
 * missing headers; the tip has text, a button label and an action.
 */
namespace GalleRio.CppEngine
{
	public interface IHighLevelHeaderDiscoveryTipProvider : IBuildSettingsAccesor
	{
		IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] missingHeaders, bool headersChangedSinceLastCall);
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IHighLevelHeaderDiscoveryTip
	{
		string Text { get; }
		string ButtonText { get; }
		void Execute();
		event System.EventHandler HighLevelFixAttempted;
	}
}
