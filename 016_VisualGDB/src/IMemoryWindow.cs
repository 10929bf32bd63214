/// <summary>
/// A memory window as DebugIntegration.ShowMemoryWindow gives it; no file calls a member through
/// it, so it declares none.
/// </summary>
public interface IMemoryWindow
{
}
