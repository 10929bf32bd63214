namespace VisualGDB.Add_In
{
	/// <summary>
	/// The state that the add-in's commands share (AddIn.SharedState); no file reads a member of it,
	/// so it declares none.
	/// </summary>
	internal class CommandSharedState
	{
	}
}
