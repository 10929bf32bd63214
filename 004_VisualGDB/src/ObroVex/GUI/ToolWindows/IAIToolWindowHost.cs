using GardaTec;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The IDE's side of the AI tool windows: it shows the window of the given type (creating it the
	/// first time) and hands back the window's model, which the caller then points at its content.
	/// </summary>
	public interface IAIToolWindowHost
	{
		object ShowToolWindow(AIToolWindowType type, ToolWindowActivationFlags flags);
	}
}
