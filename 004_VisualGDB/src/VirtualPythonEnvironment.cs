using System;
using System.IO;
using System.Linq;

/// <summary>
/// A virtual environment (python -m venv) made from a base Python for one SDK, with the packages
/// that the SDK's requirement files list. A marker file in it holds the fingerprint of the
/// manifest it was set up from, so that it is set up again when a requirement file changes.
/// </summary>
class VirtualPythonEnvironment : PythonEnvironment
{
	const string MarkerFileName = "environment.fingerprint";

	readonly PythonEnvironment m_Base;
	readonly DependencyManifest m_Manifest;

	public VirtualPythonEnvironment(string location, PythonEnvironment baseEnvironment, DependencyManifest manifest)
		: base(location, baseEnvironment)
	{
		m_Base = baseEnvironment;
		m_Manifest = manifest;
	}

	string MarkerFile => Path.Combine(RootPath, MarkerFileName);

	/// <summary>
	/// The environment exists and was set up from a manifest with the same fingerprint.
	/// </summary>
	public bool IsCached
	{
		get
		{
			try
			{
				return File.Exists(Path.Combine(RootPath, @"scripts\python.exe")) && File.Exists(MarkerFile) && File.ReadAllText(MarkerFile) == m_Manifest.Fingerprint;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// The steps that make the environment from the base Python, give it pip and install every
	/// requirement file of the manifest into it.
	/// </summary>
	public ActionStep[] GetRepairAction()
	{
		var create = new ActionStep("Creating virtual Python environment", m_Base.PythonCommand("-m venv \"" + RootPath + "\""));
		var requirements = m_Manifest.FilePaths.Where(File.Exists).Select(f => new ActionStep("Installing " + Path.GetFileName(f), PipInstallCommand(f)));
		// Asked before the environment exists, so pip is always fetched into it.
		return new[] { create }.Concat(GetBootstrapTasks()).Concat(requirements).ToArray();
	}

	/// <summary>
	/// The steps that install every requirement file of the given manifest into the environment;
	/// a file that is still missing when its step comes is skipped, so the steps can be made before
	/// a checkout brings the files.
	/// </summary>
	public ActionStep[] GetRequirementActions(DependencyManifest manifest)
	{
		return manifest.FilePaths.Select(f => new ActionStep("Installing " + Path.GetFileName(f), PipInstallCommand(f)) { IsAlreadyDone = progress => !File.Exists(f) }).ToArray();
	}

	/// <summary>
	/// Records that the environment now matches the manifest (the one it was made for when null).
	/// </summary>
	public void SaveCacheAfterInitialization(DependencyManifest manifest)
	{
		Directory.CreateDirectory(RootPath);
		File.WriteAllText(MarkerFile, (manifest ?? m_Manifest).Fingerprint);
	}
}
