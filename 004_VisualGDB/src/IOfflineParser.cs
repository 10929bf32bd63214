/// <summary>
/// The offline parser that a parse of a single source reports to (see CppSession.ParseSource).
/// </summary>
public interface IOfflineParser
{
}
