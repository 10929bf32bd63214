namespace SmarTTY.GUI
{
	/// <summary>
	/// How a caller shapes the new-connection dialog: its title, and whether a new connection is
	/// added to the saved ones.
	/// </summary>
	public class CustomizationForSmarTTY
	{
		public string Title = "New SSH connection";
		public bool SaveNewConnections = true;
	}
}
