using System.IO;
using System.Xml.Serialization;

namespace VisualGDB.Android.Frameworks
{
	/// <summary>
	/// A sample project of an Android framework (AndroidFramework.Samples): the folder it is
	/// copied from, the files that only the Android build compiles, and the steps run after the
	/// copy.
	/// </summary>
	public class AdvancedProjectTemplate
	{
		public string Name;

		/// <summary>
		/// The sample's folder, relative to the folder of the framework's definition file.
		/// </summary>
		public string ProjectRoot;

		/// <summary>
		/// Files of the sample that the Windows port does not build.
		/// </summary>
		public string[] NonPortableFiles;

		public SetupAction[] AdditionalSetupActions;

		public override string ToString() => Name ?? ProjectRoot;

		/// <summary>
		/// A step run once the sample has been copied into the new project.
		/// </summary>
		[XmlInclude(typeof(CopyFile))]
		public abstract class SetupAction
		{
			public abstract void Execute(string projectDirectory, string templateRoot);
		}

		/// <summary>
		/// Copies a file from the framework (relative to the sample's folder) into the project
		/// (relative to the project directory), replacing one that is there.
		/// </summary>
		public class CopyFile : SetupAction
		{
			public string SourcePath;
			public string TargetPath;

			public override void Execute(string projectDirectory, string templateRoot)
			{
				string target = Path.Combine(projectDirectory, TargetPath ?? Path.GetFileName(SourcePath));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(Path.Combine(templateRoot, SourcePath), target, true);
			}
		}
	}
}
