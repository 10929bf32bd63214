/// <summary>
/// How a vendor BSP's update tasks run (BspEngine.GetUpdateTasks): Interactive, on the user's
/// command, with the vendor's tool open for the user.
/// </summary>
public enum BspUpdateMode
{
	Interactive,
}
