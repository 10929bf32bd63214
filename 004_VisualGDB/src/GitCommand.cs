using System;

/// <summary>
/// Git as a vendor tool manager runs it: the executable (bundled or the one on PATH) and the
/// commands made from it.
/// </summary>
public class GitCommand
{
	readonly ExtractorDirectory _Directory;
	readonly LaunchSpec _Git;
	readonly Action<string> _LineHandler;

	public GitCommand(ExtractorDirectory directory, LaunchSpec git, Action<string> lineHandler)
	{
		_Directory = directory;
		_Git = git;
		_LineHandler = lineHandler;
	}

	/// <summary>
	/// A clone of the repository into the directory; a null branch takes the default one, and a
	/// single-branch clone fetches that branch only.
	/// </summary>
	public GitCloneCommand Clone(string url, string targetDirectory, string branch, bool singleBranch)
	{
		string args = "clone --progress";
		if (branch != null)
			args += " -b \"" + branch + "\"";
		if (singleBranch)
			args += " --single-branch";
		args += " \"" + url + "\" \"" + targetDirectory + "\"";
		return new GitCloneCommand(this, args);
	}

	public class GitCloneCommand
	{
		readonly GitCommand _Git;
		readonly string _Arguments;

		internal GitCloneCommand(GitCommand git, string arguments)
		{
			_Git = git;
			_Arguments = arguments;
		}

		public void Execute(ProgressContext progress)
		{
			var spec = _Git._Git.WithArguments("\"" + _Git._Git.CommandText + "\" " + _Arguments, false);
			ExtractorRunner.Run(_Git._Directory, spec, progress, _Git._LineHandler, false, null);
		}
	}
}
