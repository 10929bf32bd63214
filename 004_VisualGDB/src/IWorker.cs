/// <summary>
/// Minimal contract for an object whose work is started by calling Run.
/// </summary>
public interface IWorker
{
	void Run();
}
