/// <summary>
/// Contract for an object with a settable enabled state, a refresh call, and attachment to an
/// activation state and request.
/// </summary>
public interface IActivatable
{
	bool IsEnabled { get; set; }
	void Refresh();
	void Attach(ActivationState name, ActivationRequest folder);
}
