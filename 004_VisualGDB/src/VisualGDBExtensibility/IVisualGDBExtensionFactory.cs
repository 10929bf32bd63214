namespace VisualGDBExtensibility
{
	/// <summary>
	/// The entry point of a project extension (the project's ProjectExtension): makes the design-time
	/// part of the extension for a loaded configuration.
	/// </summary>
	public interface IVisualGDBExtensionFactory
	{
		IVisualGDBDesignExtension CreateDesignExtension(IVisualGDBExtensionHost host);
	}
}
