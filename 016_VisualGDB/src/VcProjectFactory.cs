/*
 * Creates and wraps Visual C++ projects for a solution through EnvDTE and the VC project engine.
 * CreateProject picks a .vcxproj template, adds a project from it to the solution, adds three file
 * filters and returns a VCProjectAdapter. WrapProject and WrapExistingProject, which also serves
 * IVCProjectResolver.GetVCProject, only wrap an existing project whose Object is a VCProject.
 */
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;

public class VcProjectFactory : ProjectProviderBase, IVCProjectResolver
{
	public string ProjectExtension
	{
		get
		{
			return "vcxproj";
		}
	}

	/// <summary>
	/// The filter is added under a new GUID name and then renamed and given its extension list,
	/// with Application.DoEvents letting pending window messages run between the steps.
	/// </summary>
	private static VCFilter CreateFilter(VCProject project, string name, string filter)
	{
		VCFilter vCFilter = (VCFilter)project.AddFilter(Guid.NewGuid().ToString());
		Application.DoEvents();
		vCFilter.Name = name;
		Application.DoEvents();
		vCFilter.Filter = filter;
		return vCFilter;
	}

	public IVCProject CreateProject(Solution solution, string destination, string projectName, string vsInstallDir, bool exclusive, PlaceholderType2 options)
	{
		string templatePath = null;
		bool usedNMakeTemplate = false;
		// The templates are named after the IDE's major version: the DTE version before its first dot.
		string ideVersion = solution.DTE.Version.Split('.')[0];
		// Template order: with options, the product's vs<major> template; without options, the
		// vs<major>-NMake template if it exists; otherwise the default VC templates. Example: DTE
		// version "17.0" gives ideVersion "17" and "ProjectTemplates\vs17.vcxproj".
		if (options != null)
		{
			// This path is used without checking that the file exists.
			templatePath = Path.Combine(Path.GetDirectoryName(AppHost.InstallDirectory), string.Format("ProjectTemplates\\vs{0}.vcxproj", ideVersion));
		}
		else
		{
			string nmakeTemplate = Path.Combine(Path.GetDirectoryName(AppHost.InstallDirectory), string.Format("ProjectTemplates\\vs{0}-NMake.vcxproj", ideVersion));
			if (File.Exists(nmakeTemplate))
			{
				templatePath = nmakeTemplate;
				usedNMakeTemplate = true;
			}
		}
		if (templatePath == null)
		{
			// The first fallback is two levels above vsInstallDir; if it is missing, the VC folder
			// inside vsInstallDir and then default.vcxproj beside this assembly are tried in that
			// order.
			templatePath = vsInstallDir + "..\\..\\VC\\VCWizards\\default." + this.ProjectExtension;
			if (!File.Exists(templatePath))
			{
				string[] candidates = new string[]
				{
					vsInstallDir + "VC\\VCWizards\\default." + this.ProjectExtension,
					Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "default.vcxproj")
				};
				foreach (string candidate in candidates)
				{
					if (File.Exists(candidate))
					{
						templatePath = candidate;
						break;
					}
				}
				// When no candidate exists, templatePath still holds the first fallback, which is
				// logged and reported before the OperationCanceledException.
				if (!File.Exists(templatePath))
				{
					Diagnostics2.Log.Info("Missing " + templatePath);
					VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from " + templatePath + " (" + templatePath + " does not exist)", null);
					throw new OperationCanceledException();
				}
			}
		}
		Project project;
		try
		{
			string path = Path.Combine(destination, Path.GetFileNameWithoutExtension(projectName));
			// An existing subdirectory named after the project blocks creation. If it is empty,
			// the user may delete it; if the user declines, AddFromTemplate is still attempted. A
			// non-empty one throws an exception carrying the message.
			if (Directory.Exists(path))
			{
				string message = "Visual Studio will not be able to create a project in " + destination + " because it already has a '" + Path.GetFileNameWithoutExtension(projectName) + "' subdirectory.";
				if (Directory.GetFiles(path).Length == 0 && Directory.GetDirectories(path).Length == 0)
				{
					if (ErrorReporter.AskYesNo(message + "\nDo you want to delete " + path + "?"))
					{
						Directory.Delete(path);
					}
				}
				else
				{
					Exception ex = new Exception(message);
					throw ex;
				}
			}
			project = solution.AddFromTemplate(templatePath, destination, projectName, exclusive);
		}
		catch (COMException ex2)
		{
			VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from " + templatePath, ex2);
			throw new OperationCanceledException();
		}
		// Returns null when DTE returns no project or the project's Object is null.
		if (project == null)
		{
			return null;
		}
		VCProject vCProject = (VCProject)project.Object;
		if (vCProject == null)
		{
			return null;
		}
		VcProjectFactory.CreateFilter(vCProject, "Source files", "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx");
		VcProjectFactory.CreateFilter(vCProject, "Header files", "h;hpp;hxx;hm;inl;inc;xsd");
		VcProjectFactory.CreateFilter(vCProject, "Resource files", "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav");
		// Only a project built from a default VC template, with no options and no NMake template,
		// has every configuration's type set to typeUnknown.
		if (options == null && !usedNMakeTemplate)
		{
			foreach (VCConfiguration vCConfiguration in (IVCCollection)vCProject.Configurations)
			{
				vCConfiguration.ConfigurationType = ConfigurationTypes.typeUnknown;
			}
		}
		return new VCProjectAdapter(solution, vCProject, project.FullName);
	}

	internal static VCProjectAdapter WrapProject(Solution solution, Project project)
	{
		VCProject vCProject = project.Object as VCProject;
		if (vCProject == null)
		{
			return null;
		}
		return new VCProjectAdapter(solution, vCProject, project.FullName);
	}

	IVCProject IVCProjectResolver.GetVCProject(Solution solution, Project project) => WrapExistingProject(solution, project);

	public IVCProject WrapExistingProject(Solution solution, Project project)
	{
		return VcProjectFactory.WrapProject(solution, project);
	}
}
