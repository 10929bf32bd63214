namespace VisualGDBExtensibility
{
	/// <summary>
	/// The loaded configuration as a project extension sees it (IVisualGDBExtensionFactory). The
	/// members that extensions call are not known here: none is in this tree.
	/// </summary>
	public interface IVisualGDBExtensionHost
	{
	}
}
