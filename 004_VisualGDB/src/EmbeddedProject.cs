/// <summary>
/// The project subsystem of an embedded project (BspContext): the embedded debug subsystem works
/// only over one, and asks it which dynamic-analysis pages the project supports.
/// </summary>
internal interface EmbeddedProject
{
	CodeCoverageMode EmbeddedContextTypes { get; }

	/// <summary>
	/// The project's device with its BSP (and the pending property changes, when given); the
	/// embedded debug session starts its debug method for it.
	/// </summary>
	BSPEngine.LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments context, object toolSettings);

	/// <summary>
	/// The machine that the debug method's GDB stub runs on for a launch of the project; null for
	/// this computer.
	/// </summary>
	BSPEngine.IRemoteHostingContext GetDefaultConnectionParametersForEmbedded(DebugLaunchContext context);
}
