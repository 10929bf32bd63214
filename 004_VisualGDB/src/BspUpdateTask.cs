using System;

/// <summary>
/// One thing a vendor BSP's translator can do to bring the BSP up to date
/// (BspEngine.GetUpdateTasks); Action does it.
/// </summary>
public class BspUpdateTask
{
	public Action Action;
}
