/// <summary>
/// The model of a control that the editor shows over its text (a popup or a block under a line).
/// </summary>
public interface IPresentableModel
{
	/// <summary>
	/// The control to show for the model.
	/// </summary>
	object PresentableControl { get; }

	/// <summary>
	/// Raised when the model wants the editor to close it.
	/// </summary>
	event SenderEventHandler2<IPresentableModel> RequestingClose;

	void OnIsDisplayedChanged(bool displayed);
}
