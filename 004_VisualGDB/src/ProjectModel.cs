using System;
using System.Collections.Generic;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using CppProjectEngine.Interfaces;

/// <summary>
/// A project's code model as its CodeModelProviderBase builds it for code sense: the entries (each
/// a set of compiler flags) and the entry that each source file is parsed with.
/// </summary>
internal class ProjectModel
{
	public List<CodeModelEntry> Entries = new List<CodeModelEntry>();

	/// <summary>
	/// The entry of each source file, by full path.
	/// </summary>
	public Dictionary<string, CodeModelEntry> FileMap = new Dictionary<string, CodeModelEntry>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// What code sense does with the files that are open when the model changes.
	/// </summary>
	public ExistingFileReattachingMode ReattachingMode;

	/// <summary>
	/// The kinds of files that the model covers.
	/// </summary>
	public ProjectTarget Targets;

	public ProjectFlags Flags;

	[Flags]
	public enum ProjectTarget
	{
		Sources = 1,
		Headers = 2,
	}

	[Flags]
	public enum ProjectFlags
	{
		/// <summary>
		/// The project is built by an outside tool (the model is read from its workspace, not from
		/// a build of ours).
		/// </summary>
		ExternalBuild = 1,
	}
}
