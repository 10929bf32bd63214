/// <summary>
/// Passes MCU configuration and event messages to Handle, which calls q() only when the message is
/// non-null.
/// </summary>
class McuCommandHandler : EmbeddedMemoryContext, IMcuHandler
{
  public McuCommandHandler(CheckoutLocator locator, BSPEngine.LoadedBSP.ConfiguredMCU mcu, PathSegments segments) : base(locator, mcu, segments) { }
  public void Handle(McuMessage message) { message?.q(); }
  void IMcuHandler.ApplyMcuConfiguration(McuMessage configuration) { Handle(configuration); }
  /// <summary>
  /// Events that are not McuCommandMessage become null here and are ignored.
  /// </summary>
  public void HandleMessage(McuEvent message) { this.Handle((message as McuCommandMessage)?.a); }
}
