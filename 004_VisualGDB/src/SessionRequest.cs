/// <summary>
/// A piece of work that runs against a project's engine session (ProjectCodeSense.RunWith): it
/// gets the session and the project's activity state, and returns its result code.
/// </summary>
public abstract class SessionRequest
{
	public abstract int Execute(CppSession session, ActivityState state);
}
