using System.Collections.Generic;
using VisualGDBExtensibility;

/// <summary>
/// The makefile updaters that are not tied to one kind of build (see also GeneratedFilesUpdaters
/// and FallbackUpdaters).
/// </summary>
internal static class UpdaterCatalog
{
	/// <summary>
	/// Updates the named makefile (null: the project's own) with the source paths as they are;
	/// for an Ant-built Android project it also carries the Java library projects of the
	/// frameworks the project references, which go into its project.properties.
	/// </summary>
	public class GenericUpdater : IMakeFileUpdater
	{
		readonly string _MakeFileName;

		/// <summary>
		/// The referenced frameworks' Java library projects; null for none.
		/// </summary>
		public readonly List<JavaReferenceInfo> JavaReferences;

		public GenericUpdater(string makeFileName, List<JavaReferenceInfo> javaReferences)
		{
			_MakeFileName = makeFileName;
			JavaReferences = javaReferences;
		}

		public string MakeFileName => _MakeFileName;

		public bool PerformsPathSubstitution => false;

		public string PerformPathSubstitution(string path) => null;
	}
}
