/*
 * Creates Visual C++ projects in a solution and wraps engine projects as VcProjectWrapper objects.
 * CreateProject first picks a template file and checks that the project's subfolder does not block
 * creation. It then adds the project through the automation model and adds the standard file
 * filters. For the fallback templates, it finally turns every configuration into a makefile one.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Reflection;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using System.Xml.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using System.Windows;
using System.Windows.Threading;
using VisualGDB;
using VisualGDB.VSPackage;
using VisualGDB.Interfaces.Plugins;

public class VcProjectProvider : ProjectProviderBase
{
	public string FileExtension{get{return "vcproj";}}
	static VCFilter AddCategorizedFilter(VCProject p, string Name, string Extensions)
	{
		var VCFilter = (VCFilter)p.AddFilter(Name);
		VCFilter.Filter = Extensions;
		return VCFilter;
	}

	public IVCProject CreateProject(EnvDTE.Solution solution, string location, string projectFileName, string vsProductDirWithSlash, bool openForFirstTime, ProjectTemplate template)
	{
		string TemplatePath = null;
		bool IsNMakeTemplate = false;
		// An explicit template selects the package's per-version vcxproj without checking that the
		// file exists. Without one, the NMake template is used only when present, and in that case
		// the configuration type change further down is skipped.
		if(template != null)
			TemplatePath = Path.Combine(Path.GetDirectoryName(ExtensionHost.GetPackageFilePath()), string.Format(@"ProjectTemplates\vs{0}.vcxproj", ExtensionHost.ServiceLocator.GetVSVersion()));
		else
		{
			var NMakeTemplatePath = Path.Combine(Path.GetDirectoryName(ExtensionHost.GetPackageFilePath()), string.Format(@"ProjectTemplates\vs{0}-NMake.vcxproj", ExtensionHost.ServiceLocator.GetVSVersion()));
			if(File.Exists(NMakeTemplatePath))
			{
				TemplatePath = NMakeTemplatePath;
				IsNMakeTemplate = true;
			}
		}

		// Fallback search: with vsProductDirWithSlash set to C:\VS\Common7\IDE\, the first
		// candidate is C:\VS\Common7\IDE\..\..\VC\VCWizards\default.vcproj. Next comes the
		// VC\VCWizards folder under the product directory, then default.vcxproj beside this
		// assembly. If none of them exists, the first path is reported and creation is cancelled.
		if(TemplatePath == null)
		{
			TemplatePath = vsProductDirWithSlash + @"..\..\VC\VCWizards\default." + FileExtension;
			if (!File.Exists(TemplatePath))
				foreach(var path in new string[]{vsProductDirWithSlash + @"VC\VCWizards\default." + FileExtension,
					Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "default.vcxproj"),})
				{
					if(File.Exists(path))
					{
						TemplatePath = path;
						break;
					}
				}

			if(!File.Exists(TemplatePath))
			{
				Diagnostics2.Log.Error(null, "Missing " + TemplatePath);
				VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from " + TemplatePath + " (" + TemplatePath + " does not exist)", null);
				throw new OperationCanceledException();
			}
		}


		Project prj = null;
		try
		{
			// An existing subfolder named after the project would make AddFromTemplate fail. An
			// empty one may be deleted after confirmation, and if the user declines, creation is
			// still attempted. A non-empty one raises a plain exception that escapes the
			// COMException handler below.
			var ExistingSubdir = Path.Combine(location, Path.GetFileNameWithoutExtension(projectFileName));
			if(Directory.Exists(ExistingSubdir))
			{
				var Message = "Visual Studio will not be able to create a project in "
					+ location + " because it already has a '" + Path.GetFileNameWithoutExtension(projectFileName) + "' subdirectory.";

				if(Directory.GetFiles(ExistingSubdir).Length == 0 && Directory.GetDirectories(ExistingSubdir).Length == 0)
				{
					if(Dialogs2.AskUserConfirmation(Message + "\nDo you want to delete " + ExistingSubdir + "?"))
						Directory.Delete(ExistingSubdir);
				}
				else
					throw new Exception(Message);
			}
			prj = solution.AddFromTemplate(TemplatePath, location, projectFileName, openForFirstTime);
		}
		catch (System.Runtime.InteropServices.COMException ex)
		{
			VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from "+TemplatePath, ex);
			throw new OperationCanceledException();
		}

		if (prj == null)
			return null;

		var VCProj = (VCProject)prj.Object;
		if (VCProj == null)
			return null;

		AddCategorizedFilter(VCProj, "Source files", "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx");
		AddCategorizedFilter(VCProj, "Header files", "h;hpp;hxx;hm;inl;inc;xsd");
		AddCategorizedFilter(VCProj, "Resource files", "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav");

		// typeUnknown is what VcConfigurationWrapper treats as a makefile configuration.
		if(template == null && !IsNMakeTemplate)
		{
			foreach (VCConfiguration cfg in (IVCCollection)VCProj.Configurations)
				cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
		}
		return new VcProjectWrapper(solution, VCProj, prj.FullName);
	}

	/// <summary>
	/// Returns null for projects whose automation object is not a VCProject, such as non-C++
	/// projects in the same solution.
	/// </summary>
	internal static VcProjectWrapper WrapProject(Solution dTE, Project prj)
	{
		var VCProj = prj.Object as VCProject;
		if (VCProj == null)
			return null;
		return new VcProjectWrapper(dTE, VCProj, prj.FullName);
	}

	public IVCProject GetVcProject(Solution dTE, Project prj)
	{
		return WrapProject(dTE, prj);
	}
}
