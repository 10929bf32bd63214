/// <summary>
/// The model's tool call that asks for edits instead of making them (AIEditSession ends the step
/// with an edit request holding the call's text, and starts the next step with it).
/// </summary>
public class EditRequestSource : ContextForwarder<ItemDescriptor>
{
	/// <summary>
	/// The edits asked for, as the model wrote them.
	/// </summary>
	public string Text;

	public EditRequestSource(ComponentContext router) : base(router)
	{
	}
}
