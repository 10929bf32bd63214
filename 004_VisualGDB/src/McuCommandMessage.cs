/// <summary>
/// The message that hands a device configuration edit to McuCommandHandler.
/// </summary>
internal class McuCommandMessage : McuEvent
{
	public readonly McuMessage a;

	public McuCommandMessage(McuMessage edit)
	{
		a = edit;
	}
}
