/// <summary>
/// A terminal control that knows the working directory of the shell running in it, so that file
/// dialogs opened from it need not read the directory off the prompt.
/// </summary>
public interface HostSession
{
	string WorkingDirectory { get; }
}
