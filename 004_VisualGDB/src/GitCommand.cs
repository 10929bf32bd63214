using System;
using System.Collections.Generic;
using System.Linq;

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

	/// <summary>
	/// The tags of a remote repository (git ls-remote), newest version first.
	/// </summary>
	public string[] ListRemoteTags(string url)
	{
		var tags = new List<string>();
		var spec = _Git.WithArguments("\"" + _Git.CommandText + "\" ls-remote --tags \"" + url + "\"", false);
		ExtractorRunner.Run(_Directory, spec, null, line =>
		{
			int pos = line.IndexOf("refs/tags/");
			if (pos >= 0 && !line.EndsWith("^{}"))
				tags.Add(line.Substring(pos + "refs/tags/".Length).Trim());
		}, false, null);
		return tags.OrderByDescending(t => t.TrimStart('v'), new VersionComparer(false)).ToArray();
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
