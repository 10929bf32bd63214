using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Runs a command on an Android device.
	/// </summary>
	public class AndroidCommandLineAction : AndroidCustomAction
	{
		public string Command;
		public string Arguments;
		public string WorkingDirectory;
		public ModifiedEnvirionment Environment;

		/// <summary>
		/// With expandEnvironment the values of the environment's records are expanded too.
		/// </summary>
		public AndroidCommandLineAction ExpandVariables(BuildEnvironment env, bool expandEnvironment)
		{
			var result = new AndroidCommandLineAction { AndroidDeviceName = env.ExpandVariables(AndroidDeviceName), Command = env.ExpandVariables(Command), Arguments = env.ExpandVariables(Arguments), WorkingDirectory = env.ExpandVariables(WorkingDirectory), Environment = Environment?.Clone(), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
			if (expandEnvironment && result.Environment != null)
				foreach (var rec in result.Environment.Records)
					rec.Value = env.ExpandVariables(rec.Value);
			return result;
		}

		public override string ToString() => "Run " + Command + " " + Arguments + " on " + (AndroidDeviceName ?? "the Android device");
	}
}
