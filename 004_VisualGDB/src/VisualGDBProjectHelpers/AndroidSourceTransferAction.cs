using System.Collections.Generic;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Sends the files of a local directory that match FileMasks to a directory of an Android
	/// device; with IncludeSubdirectories, only the SelectedDirectories when there are any.
	/// </summary>
	public class AndroidSourceTransferAction : AndroidCustomAction
	{
		public string LocalDirectory;
		public string AndroidDirectory;
		public bool IncludeSubdirectories;
		public List<string> FileMasks = new List<string>();
		public List<string> SelectedDirectories = new List<string>();

		public AndroidSourceTransferAction ExpandVariables(BuildEnvironment env)
		{
			return new AndroidSourceTransferAction { AndroidDeviceName = env.ExpandVariables(AndroidDeviceName), LocalDirectory = env.ExpandVariables(LocalDirectory), AndroidDirectory = env.ExpandVariables(AndroidDirectory), IncludeSubdirectories = IncludeSubdirectories, FileMasks = FileMasks, SelectedDirectories = SelectedDirectories, SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Send " + LocalDirectory + " to " + AndroidDirectory;
	}
}
