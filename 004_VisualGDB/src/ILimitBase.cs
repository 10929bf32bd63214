/// <summary>
/// An entry of a completion list (code snippets, suggestions).
/// </summary>
public interface ILimitBase
{
}
