using VisualGDBExtensibility;

/// <summary>
/// A target that a plug-in provides (its own transport for commands and files).
/// </summary>
public interface CustomTarget : ConnectionTarget
{
	/// <summary>
	/// The transport's way of copying whole directories; null when it has none.
	/// </summary>
	IBulkTransferTarget e();

	/// <summary>
	/// The plug-in's own target object, which may offer more (ITargetWithRawPipes).
	/// </summary>
	object PluginTarget { get; }
}
