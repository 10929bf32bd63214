namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// How the IDE opens a source location it is asked to show (ITracingGUIHost.GoToLocation).
	/// </summary>
	public enum GoToLocationMode
	{
		/// <summary>
		/// The user asked for the location: the document is opened and activated.
		/// </summary>
		UserNavigation,
		/// <summary>
		/// The document is shown without taking the focus.
		/// </summary>
		Preview,
	}
}
