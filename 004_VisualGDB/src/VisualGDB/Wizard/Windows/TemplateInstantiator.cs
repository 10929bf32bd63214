using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VirtualDirRecord = GalleRio.VirtualDirRecord;

namespace VisualGDB.Wizard.Windows
{
	/// <summary>
	/// The project templates of the Windows wizard (the folders under ProjectTemplates/Windows, each
	/// described by its template.xml) and their expansion into a new project named projectName.
	/// </summary>
	class TemplateInstantiator : ITemplateCatalog
	{
		public const string DescriptorFileName = "template.xml";

		public TemplateInstantiator(string projectName)
			: base(new Dictionary<string, string> { { "PROJECTNAME", projectName } })
		{
		}

		public static string TemplatesRoot => AppHost.GetHelperFilePath("ProjectTemplates/Windows");

		/// <summary>
		/// The templates in folder order; none when no templates are installed.
		/// </summary>
		public ProjectTemplate[] Templates
		{
			get
			{
				if (!System.IO.Directory.Exists(TemplatesRoot))
					return new ProjectTemplate[0];
				var result = new List<ProjectTemplate>();
				foreach (var dir in System.IO.Directory.GetDirectories(TemplatesRoot).OrderBy(d => d))
				{
					string descriptor = Path.Combine(dir, DescriptorFileName);
					if (!File.Exists(descriptor))
						continue;
					var template = XmlTools.LoadObject<ProjectTemplate>(descriptor);
					template.Directory = dir;
					result.Add(template);
				}
				return result.ToArray();
			}
		}

		public ProjectTemplate GetTemplate(ProjectTemplate template) => template.Clone();

		/// <summary>
		/// Copies the template's files (all but its descriptor) into projectDirectory with the
		/// project name expanded, and records the copied sources and headers in sourceFiles, in
		/// the template's folder layout.
		/// </summary>
		public void CreateTemplateSource(string projectDirectory, ProjectTemplate template, VirtualDirRecord sourceFiles)
		{
			ExpandTemplate(projectDirectory, template.Directory, null);
			// The descriptor describes the template and is no file of the project.
			File.Delete(Path.Combine(projectDirectory, DescriptorFileName));
			RecordFiles(projectDirectory, sourceFiles);
		}

		static void RecordFiles(string directory, VirtualDirRecord record)
		{
			foreach (var file in System.IO.Directory.GetFiles(directory).OrderBy(f => f))
			{
				string ext = Path.GetExtension(file).ToLower();
				if (ext == ".h" || ext == ".hpp")
					record.HeaderFiles.Add(new VirtualDirRecord.FileRecord(file));
				else if (ext == ".c" || ext == ".cpp" || ext == ".cc" || ext == ".cxx" || ext == ".s" || ext == ".py")
					record.SourceFiles.Add(new VirtualDirRecord.FileRecord(file));
			}
			foreach (var dir in System.IO.Directory.GetDirectories(directory).OrderBy(d => d))
			{
				var sub = new VirtualDirRecord { ShortName = Path.GetFileName(dir) };
				RecordFiles(dir, sub);
				if (!sub.Empty)
					record.Subdirs.Add(sub);
			}
		}
	}
}
