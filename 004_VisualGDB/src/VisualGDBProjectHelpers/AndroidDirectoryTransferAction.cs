/*
 * Holds a device directory and the local directory to copy it into, and makes a copy of itself
 * with project variables expanded.
 */
namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Copies a directory of an Android device to this computer.
	/// </summary>
	public class AndroidDirectoryTransferAction : AndroidCustomAction
	{
		public string AndroidDirectory;
		public string LocalDirectory;

		public AndroidDirectoryTransferAction ExpandVariables(BuildEnvironment env)
		{
			// Expands the device name and both paths, and carries SkipWhenRunningCommandList over
			// so that a skipped step stays skipped.
			return new AndroidDirectoryTransferAction { AndroidDeviceName = env.ExpandVariables(AndroidDeviceName), AndroidDirectory = env.ExpandVariables(AndroidDirectory), LocalDirectory = env.ExpandVariables(LocalDirectory), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Copy " + AndroidDirectory + " to " + LocalDirectory;
	}
}
