/// <summary>
/// The model behind a trailing code annotation or a stop reason; IRunnable adds Run to it.
/// </summary>
public interface IStartBase
{
}
