// Its method n (/vitisbsp) is a stand-in (named in the README): the BSP rebuild command that it
// would run (XilinxRules.BSPRebuildCommand) is named by no Vitis rules of this build, so it prints
// why the BSP cannot be rebuilt and returns 1. The rest of the class is the controller itself.
using System;
using System.IO;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// Builds the parts of a Xilinx Vitis workspace (platforms, domains, BSPs, applications): the
/// build subsystem of a Vitis project (VitisBuildSubsystem), whose builds run through the
/// project's XSCT session (VitisProjectBuilder), and the record of what each built file was made
/// from.
/// </summary>
internal partial class XilinxSubsystemController
{
	/// <summary>
	/// Held while a platform is regenerated: the projects of apps on the same workspace wait
	/// until it is done (the builder restores the bitstream files before it lets go).
	/// </summary>
	public IDisposable LockPlatform(ParsedVitisWorkspace.ParsedPlatform platform) => BuildLock.Acquire(Path.GetDirectoryName(platform.PlatformFile));

	/// <summary>
	/// Where the files that a built artifact was made from are recorded: one file per artifact
	/// under the build directory, named by a hash of the artifact's path; its first line is the
	/// artifact's path, the others its inputs.
	/// </summary>
	static string GetRecordFile(PathSegments context, BuildArtifact artifact)
	{
		uint hash = 2166136261;
		foreach (char c in artifact.Path.ToLowerInvariant())
			hash = (hash ^ c) * 16777619;
		return Path.Combine(context.BuildDirectory, "ArtifactStates", hash.ToString("x8") + ".txt");
	}

	/// <summary>
	/// Remembers the files that the artifact was built from (after a build that made it).
	/// </summary>
	public static void RecordBuiltArtifact(PathSegments context, BuildArtifact artifact)
	{
		string file = GetRecordFile(context, artifact);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllLines(file, new[] { artifact.Path }.Concat(artifact.Inputs));
	}

	/// <summary>
	/// Forgets the recorded build of the artifact (after a clean), so that it counts as outdated.
	/// </summary>
	public static void ForgetArtifact(PathSegments context, BuildArtifact artifact)
	{
		string file = GetRecordFile(context, artifact);
		if (File.Exists(file))
			File.Delete(file);
	}

	/// <summary>
	/// Whether the artifact can stay as it is: it was built (and recorded) from the same files
	/// that it is made of now, and it is newer than each of them and than the settings
	/// (settingsTime). Otherwise the reason says why not.
	/// </summary>
	public static ArtifactQuickCheckResult IsArtifactUpToDate(PathSegments context, BuildArtifact artifact, DateTime settingsTime, out string reason)
	{
		string recordFile = GetRecordFile(context, artifact);
		if (!File.Exists(recordFile))
		{
			reason = "no recorded build of " + artifact.Path;
			return ArtifactQuickCheckResult.Outdated;
		}

		var recorded = File.ReadAllLines(recordFile).Skip(1).ToArray();
		var added = artifact.Inputs.Except(recorded, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
		var removed = recorded.Except(artifact.Inputs, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
		if (added != null || removed != null)
		{
			reason = added != null ? "new file " + added : "removed file " + removed;
			return ArtifactQuickCheckResult.FileSetChanged;
		}

		if (!File.Exists(artifact.Path))
		{
			reason = "missing " + artifact.Path;
			return ArtifactQuickCheckResult.Outdated;
		}

		var builtTime = File.GetLastWriteTime(artifact.Path);
		if (builtTime < settingsTime)
		{
			reason = "changed settings";
			return ArtifactQuickCheckResult.Outdated;
		}

		foreach (var input in artifact.Inputs)
		{
			if (!File.Exists(input) || File.GetLastWriteTime(input) > builtTime)
			{
				reason = "changed " + input;
				return ArtifactQuickCheckResult.Outdated;
			}
		}

		reason = null;
		return ArtifactQuickCheckResult.UpToDate;
	}

	/// <summary>
	/// The rebuild command that patched BSP makefiles run (/vitisbsp, see
	/// VitisProjectBuilder.PatchBSPMakefile). Returns the exit code of the rebuild.
	/// </summary>
	public static int n(string workspace, string platform, string domain, string target)
	{
		// The command line is defined by XilinxRules.BSPRebuildCommand, which the Vitis rules of
		// this build (XilinxRules.xml) do not name.
		Console.WriteLine("Cannot rebuild the BSP of " + platform + "/" + domain + ": the Vitis rules (XilinxRules.xml) name no BSP rebuild command");
		return 1;
	}
}
