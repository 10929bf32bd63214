namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// The editor that the host opened on a source file (ICppProjectServiceHost.GoTo); the IDE's
	/// text views implement it. Callers keep it only as a handle.
	/// </summary>
	public interface IOpenedSourceFileEditor
	{
	}
}
