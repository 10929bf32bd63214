/// <summary>
/// The counts of a completion query as CppSession.GetCompletions reads them from the engine.
/// </summary>
public class lc3
{
	public int a;
	public int b;
	public int c;
	public int d;
	/// <summary>
	/// The number of completions.
	/// </summary>
	public int e;
	public int f;
	public int g;
}
