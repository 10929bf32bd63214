/// <summary>
/// A debugging engine for a high-level language that a debug session runs beside GDB
/// (IDebugCustomizationService.GetEngines); sessions without one return null.
/// </summary>
internal interface IHighLevelLanguageEngine
{
}
