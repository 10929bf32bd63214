namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Starts or attaches to an Android app the way the Android debug subsystem does it.
	/// </summary>
	public class GDBLaunchParametersAndroid : GDBLaunchParameters
	{
	}
}
