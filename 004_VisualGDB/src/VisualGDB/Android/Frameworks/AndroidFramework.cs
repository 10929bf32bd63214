using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.Android.Frameworks
{
	/// <summary>
	/// An Android framework that projects can reference: read from its definition file, with the
	/// folders it lists relative to that file's folder.
	/// </summary>
	public class AndroidFramework
	{
		public string UniqueID;

		/// <summary>
		/// The framework's Java library projects (Ant projects) that a project referencing the
		/// framework builds against; null for a framework without Java code.
		/// </summary>
		public string[] JavaModuleDirectories;

		/// <summary>
		/// The definition file the framework was read from (not stored in it).
		/// </summary>
		[XmlIgnore]
		public string XMLFilePath;

		/// <summary>
		/// The Java library projects as full paths; null when there are none.
		/// </summary>
		[XmlIgnore]
		public string[] AbsoluteJavaReferenceDirectories => ConvertDirectoriesToAbsolute(JavaModuleDirectories);

		/// <summary>
		/// Folders of the framework (relative to its definition file's folder, or rooted) as full
		/// paths; null stays null.
		/// </summary>
		public string[] ConvertDirectoriesToAbsolute(string[] directories)
		{
			if (directories == null)
				return null;
			string baseDirectory = Path.GetDirectoryName(XMLFilePath);
			return directories.Select(d => Path.GetFullPath(Path.Combine(baseDirectory, d))).ToArray();
		}

		public override string ToString() => UniqueID;
	}
}
