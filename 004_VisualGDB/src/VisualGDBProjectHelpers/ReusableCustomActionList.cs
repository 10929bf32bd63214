using System.Collections.Generic;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// A file of custom actions that several lists can run (ExternalActionListReference).
	/// </summary>
	public class ReusableCustomActionList
	{
		public List<CustomActionBase> Actions = new List<CustomActionBase>();
	}
}
