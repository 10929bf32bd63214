/// <summary>
/// Resolves addresses in recorded trace data to symbols.
/// </summary>
public interface SymbolResolver
{
}
