/// <summary>
/// One entry of a code action's menu (IActionProvider.Actions): the caption shown, whether it can
/// be chosen, the entries nested under it, and what choosing it does.
/// </summary>
public interface ICodeAction
{
	string Caption { get; }

	bool IsEnabled { get; }

	/// <summary>
	/// Null when the entry has no nested entries.
	/// </summary>
	ICodeAction[] SubActions { get; }

	void Invoke();
}
