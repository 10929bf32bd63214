/// <summary>
/// A message to the template provider of an ESP-IDF project (McuCommandHandler.HandleMessage);
/// only a McuCommandMessage carries a device configuration edit.
/// </summary>
internal abstract class McuEvent
{
}
