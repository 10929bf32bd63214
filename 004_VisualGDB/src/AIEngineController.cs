using System;

/// <summary>
/// The AI engine's mode (AIEngine.Controller): active when it takes requests, inactive after the
/// package's Stop command; ModeChanged tells the engine's windows.
/// </summary>
public class AIEngineController
{
	public AIEngine.EngineMode Mode { get; private set; } = AIEngine.EngineMode.Active;

	public event EventHandler ModeChanged;

	public void SetMode(AIEngine.EngineMode mode)
	{
		if (Mode == mode)
			return;
		Mode = mode;
		ModeChanged?.Invoke(this, EventArgs.Empty);
	}
}
