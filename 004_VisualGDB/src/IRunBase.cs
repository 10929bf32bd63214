/// <summary>
/// The run context that a ContextHolder keeps; IRunnable adds Run to it.
/// </summary>
public interface IRunBase
{
}
