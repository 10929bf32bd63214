namespace VisualGDBExtensibility
{
	/// <summary>
	/// A shortcut that a project extension adds to the project's custom shortcuts
	/// (IVisualGDBDesignExtension.CustomShortcuts).
	/// </summary>
	public interface IVisualGDBCustomShortcut
	{
		string Name { get; }

		void Execute(IVisualGDBDebugLauncher launcher);
	}
}
