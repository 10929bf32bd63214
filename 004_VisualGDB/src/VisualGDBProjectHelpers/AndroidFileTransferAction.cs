/*
 * Describes one file copied between this computer and an Android device, and makes a copy of
 * itself with project variables expanded.
 */
namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Copies one file to an Android device (PushNotPull) or from it.
	/// </summary>
	public class AndroidFileTransferAction : AndroidCustomAction
	{
		public bool PushNotPull;
		public string LocalFilePath;
		public string AndroidFilePath;

		public AndroidFileTransferAction ExpandVariables(BuildEnvironment env)
		{
			// PushNotPull and SkipWhenRunningCommandList are copied unchanged; only the device
			// name and the two paths are expanded.
			return new AndroidFileTransferAction { AndroidDeviceName = env.ExpandVariables(AndroidDeviceName), PushNotPull = PushNotPull, LocalFilePath = env.ExpandVariables(LocalFilePath), AndroidFilePath = env.ExpandVariables(AndroidFilePath), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		/// <summary>
		/// Names the source first: true gives local to device, false gives device to local.
		/// </summary>
		public override string ToString() => PushNotPull ? "Copy " + LocalFilePath + " to " + AndroidFilePath : "Copy " + AndroidFilePath + " to " + LocalFilePath;
	}
}
