/// <summary>
/// The window that shows the results of a reference search.
/// </summary>
public static class ReferenceSearchWindow
{
	/// <summary>
	/// Why the window is brought up: the host decides by it whether to activate the window.
	/// </summary>
	public enum ActivationReason
	{
		Default,
		ShowResults,
		CodeMap,
		GoToCodeJumpsEntity,
	}
}
