/// <summary>
/// Joins IStartBase and IRunBase and adds a parameterless Run method.
/// </summary>
public interface IRunnable : IStartBase, IRunBase
{
	void Run();
}
