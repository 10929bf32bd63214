/// <summary>
/// The code map session that context commands of a source file add symbols to.
/// </summary>
public interface ExpansionOptions
{
}
