/*
 * Assembles the project information the IDE passes to the debugger, to property editing and to
 * test tooling. GetDebuggingInfo returns a CMake project model's info when there is one; otherwise
 * it fills an info object from build settings, debug settings and natvis files. When coverage is
 * enabled it also adds per-project coverage directories through GetCodeCoverageForProject.
 * CreateProjectInfo turns each deployable artifact of the referenced projects into a
 * DependentArtifact through CreateDependentArtifact, and can save a test container that merges
 * coverage info from the referenced projects' own containers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Interfaces;
using VisualGDB.Interfaces.Plugins;

public class DebugInfoBuilder
{
	/// <summary>
	/// Expands four macros in one call and splits the result on '|'. Returns null unless there are
	/// at least four fields and the first is "true". For example, "true|/tmp/cov|obj/Debug|C:\proj"
	/// gives field 3 as the Windows base directory, field 2 as the build-time directory and field 1
	/// as the run-time directory on the target.
	/// </summary>
	private static CodeCoverageInfo GetCodeCoverageForProject(BuildTarget3 Project)
	{
		IProjectDescriptor descriptor = Project.GetProjectDescriptor(Project.ActiveConfiguration, false);
		string[] array;
		if (descriptor == null)
		{
			array = null;
		}
		else
		{
			array = (descriptor.Configuration.ExpandMacros("$(GenerateCoverageReports)|$(CoverageReportDirectory)|$(IntDir)|$(ProjectDir)") ?? "").Split(new char[] { '|' });
		}
		// With no descriptor the single empty field fails the length check, so null is returned.
		string[] array2 = array ?? new string[] { "" };
		if (array2.Length >= 4 && array2[0] == "true")
		{
			CodeCoverageInfo codeCoverageInfo = new CodeCoverageInfo
			{
				BuildTimeDirectoryIsLocal = true,
				Directories = new CoverageDirectorySet
				{
					BaseDirectoryOnWindowsMachine = array2[3],
					BuildTimeDirectoryOnBuildMachine = array2[2],
					RunTimeDirectoryOnTarget = array2[1]
				}
			};
			codeCoverageInfo.AdjustPaths();
			return codeCoverageInfo;
		}
		return null;
	}

	public static IDELevelProjectInfoForDebugging GetDebuggingInfo(BuildTarget3 thisProject, VisualGDBProjectSettings2 settings)
	{
		CMakeProjectModel exposedObject = thisProject.GetExposedObject() as CMakeProjectModel;
		if (exposedObject != null)
		{
			return exposedObject.GetDebuggingInfo();
		}
		// When the build settings don't resolve to a BuildInfoProvider, bspjson is null and the
		// basic options are skipped.
		BuildInfoProvider bspjson = ConfigurationLocator.Locate<IPathResolver2>(settings.Build, false) as BuildInfoProvider;
		IDELevelProjectInfoForDebugging ret;
		// The context is disposed when this block ends, so every step that reads it, including the
		// coverage lookup, has to stay inside.
		using (ProjectInfoContext externalProjectReferencesInfo = new ProjectInfoContext(thisProject, settings))
		{
			ret = new IDELevelProjectInfoForDebugging
			{
				SolutionFile = AppHost.ActionRunner.SolutionManager?.SolutionFilePath
			};
			if (bspjson != null)
			{
				bspjson.PopulateBasicOptionsForIDEinfo(externalProjectReferencesInfo, ret);
			}
			IProjectInfoSink projectInfoSink = ConfigurationLocator.Locate<DebugSettings>(settings.Debug, false) as IProjectInfoSink;
			if (projectInfoSink != null)
			{
				projectInfoSink.ApplyProjectInfo(externalProjectReferencesInfo, ret);
			}
			externalProjectReferencesInfo.ApplyToIDEInfo(ret);
			ret.AllNatvisFiles = thisProject.CollectAllFilesWithExtension(".natvis");
			RemoteDebugSubsystemSettings remoteDebugSubsystemSettings = settings.Debug as RemoteDebugSubsystemSettings;
			bool? flag;
			if (remoteDebugSubsystemSettings == null)
			{
				flag = null;
			}
			else
			{
				flag = remoteDebugSubsystemSettings.CodeCoverage?.Enabled;
			}
			// Coverage is collected when either the remote or the embedded debug settings enable
			// it; a null anywhere in either chain counts as disabled.
			if (flag.GetValueOrDefault() || ((settings.Debug as EmbeddedDebugSubsystemSettings)?.CodeCoverage?.Enabled).GetValueOrDefault())
			{
				List<CodeCoverageInfo> list = new List<CodeCoverageInfo>();
				list.Add(GetCodeCoverageForProject(thisProject));
				foreach (BuildTarget3 project in externalProjectReferencesInfo.ProjectReferences.EnsureNotNull<BuildTarget3>())
				{
					list.Add(GetCodeCoverageForProject(project));
				}
				// Projects without coverage return null from GetCodeCoverageForProject and are
				// dropped here, so an empty array means no project reported coverage.
				ret.CodeCoverage = list.WhereNotNull<CodeCoverageInfo>().ToArray<CodeCoverageInfo>();
				if (ret.CodeCoverage.Length != 0)
				{
					ret.CodeCoverageForMainProjectQueried = true;
				}
				else
				{
					// Only when no project reports coverage does the list fall back to coverage
					// providers on prebuilt binary components.
					list.Clear();
					foreach (PathSegments component in externalProjectReferencesInfo.PrebuiltBinaryComponents)
					{
						CoverageProvider coverageProvider = component.GetSubsystem<CoverageProvider>(false);
						if (coverageProvider != null)
						{
							list.Add(coverageProvider.GetCodeCoverageInfo(component));
						}
					}
					ret.CodeCoverage = list.WhereNotNull<CodeCoverageInfo>().ToArray<CodeCoverageInfo>();
				}
			}
		}
		return ret;
	}

	public static IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(BuildTarget3 project, bool forDebugging = false)
	{
		if (project == null)
		{
			return null;
		}
		string platform = project.ActiveConfiguration;
		// The configuration is matched by its full name including platform against the active
		// configuration name; if no project or configuration list exists, ret is null.
		IVCConfiguration ret = project.VCProject?.Configurations?.FirstOrDefault((IVCConfiguration c) => c.NameIncludingPlatform == platform);
		// Only non-makefile configurations on the VisualGDB platform take this path; the others
		// return null, or the CMake model's info when forDebugging is set.
		if (ret != null && !ret.IsMakefileConfiguration && ret.PlatformName == "VisualGDB")
		{
			string targetPath = ret.ExpandMacros("$(TargetPath)");
			string linkerScript = null;
			// Any exception here is swallowed, so linkerScript keeps whatever it held at that
			// point, which may be null or still relative.
			try
			{
				linkerScript = ret.GetCustomPropertyValue("Ld", "LinkerScript", true);
				if (string.IsNullOrEmpty(linkerScript))
				{
					linkerScript = ret.ExpandMacros("$(DefaultLinkerScript)");
				}
				if (!Path.IsPathRooted(linkerScript))
				{
					// A relative linker script path is resolved against the directory of the
					// project file.
					linkerScript = Path.Combine(Path.GetDirectoryName(project.ProjectFilePath), linkerScript);
				}
			}
			catch
			{
			}
			return new IDELevelProjectInfoForPropertyEditing
			{
				TargetPath = targetPath,
				SolutionFile = ret.ExpandMacros("$(SolutionPath)"),
				KnownLinkerScript = new LinkerScriptInfo(linkerScript, null)
			};
		}
		if (!forDebugging)
		{
			return null;
		}
		return (project.GetExposedObject() as CMakeProjectModel)?.GetPropertyEditingInfo(null);
	}

	internal static DependentArtifact CreateDependentArtifact(PathSegments item)
	{
		// ContainsDebugSymbols is always set to true; the deployment condition is null unless the
		// item's debug settings are remote ones.
		DependentArtifact dependentArtifact = new DependentArtifact
		{
			BuildHost = item.BuildHost,
			DeploymentHost = item.TargetHost,
			BuildPath = item.MainOutput,
			DeploymentPath = item.DeploymentPath,
			DeploymentCondition = (item.Configuration.Debug as RemoteDebugSubsystemSettings)?.DeploymentMode,
			MachineToRunGDBServer = item.DebugHost,
			ShortProjectName = item.ShortProjectName,
			ContainsDebugSymbols = true
		};
		// The checks run in this order and the first one to fail is logged, with null returned so
		// the caller skips the item.
		if (string.IsNullOrEmpty(dependentArtifact.BuildPath))
		{
			Diagnostics2.Log.Info("Main project output undefined for " + Path.GetFileNameWithoutExtension(item.ProjectSettings.SavedFileName) + ". Skipping...");
			return null;
		}
		if (string.IsNullOrEmpty(dependentArtifact.DeploymentPath))
		{
			Diagnostics2.Log.Info("No deployment path specified for " + dependentArtifact.BuildPath + ". Skipping...");
			return null;
		}
		if (!RemoteHostSettings.IsValid(dependentArtifact.DeploymentHost))
		{
			Diagnostics2.Log.Info("No deployment host specified for " + dependentArtifact.BuildPath + ". Skipping...");
			return null;
		}
		return dependentArtifact;
	}

	public static IDELevelProjectInfoForDebugging CreateProjectInfo(string settingsFile, string resultingBinaryPath, string solutionPath, ReferencedProjectInformation[] projects, TestContainerGenerationContext context)
	{
		IDELevelProjectInfoForDebugging ret = new IDELevelProjectInfoForDebugging
		{
			TargetPath = resultingBinaryPath,
			SolutionFile = solutionPath
		};
		List<DependentArtifact> list = new List<DependentArtifact>();
		using (ReferencedProjectContext projectDeploymentInfo = new ReferencedProjectContext(projects))
		{
			// Analyze fills ret, including SourceDirMappingsFromReferencedProjects, before the
			// artifacts are enumerated and copied below.
			projectDeploymentInfo.Analyze(ret);
			foreach (PathSegments pbmdataEntry in projectDeploymentInfo.DeployableArtifacts)
			{
				try
				{
					DependentArtifact dependentArtifact = DebugInfoBuilder.CreateDependentArtifact(pbmdataEntry);
					if (dependentArtifact != null)
					{
						list.Add(dependentArtifact);
					}
				}
				catch (Exception ex)
				{
					// A failure for one artifact is logged, and the loop goes on with the rest.
					Diagnostics2.Log.Error(ex, "failed to build deployable artifact for " + resultingBinaryPath);
				}
			}
		}
		// The test container is written only when the context, its output file and the settings
		// file are all present.
		if (context != null && !string.IsNullOrEmpty(context.OutputFile) && !string.IsNullOrEmpty(settingsFile))
		{
			VisualGDBTestContainer visualGDBTestContainer = new VisualGDBTestContainer
			{
				SettingsFile = Path.GetFullPath(settingsFile),
				ExtendedInfo = new IDELevelProjectInfoForDebugging
				{
					TargetPath = ret.TargetPath,
					SourceDirMappingsFromReferencedProjects = ret.SourceDirMappingsFromReferencedProjects,
					AllNatvisFiles = new string[0],
					DependentArtifacts = list
				}
			};
			List<CodeCoverageInfo> list2 = new List<CodeCoverageInfo>();
			foreach (ReferencedProjectInformation referencedProjectInformation in projects.EnsureNotNull<ReferencedProjectInformation>())
			{
				if (!string.IsNullOrEmpty(referencedProjectInformation.TestContainerFile))
				{
					try
					{
						// Containers that fail to load are skipped silently, and only those with
						// coverage data contribute.
						VisualGDBTestContainer visualGDBTestContainer2 = XmlTools.LoadObject<VisualGDBTestContainer>(referencedProjectInformation.TestContainerFile, AppHost.TestContainerSerializer);
						if (visualGDBTestContainer2?.ExtendedInfo?.CodeCoverage != null)
						{
							list2.AddRange(visualGDBTestContainer2.ExtendedInfo.CodeCoverage);
						}
					}
					catch
					{
					}
				}
			}
			if (context.GenerateCoverageReports)
			{
				CodeCoverageInfo item = new CodeCoverageInfo
				{
					BuildTimeDirectoryIsLocal = true,
					Directories = new CoverageDirectorySet
					{
						BaseDirectoryOnWindowsMachine = context.ProjectDir,
						BuildTimeDirectoryOnBuildMachine = context.IntDir,
						RunTimeDirectoryOnTarget = context.CoverageReportDirectory
					}
				};
				item.AdjustPaths();
				// The main project's own coverage entry goes first, ahead of the entries from
				// referenced projects.
				list2.Insert(0, item);
			}
			// Marked as queried even when no coverage is found; CodeCoverage stays unset for an
			// empty list.
			visualGDBTestContainer.ExtendedInfo.CodeCoverageForMainProjectQueried = true;
			if (list2.Count > 0)
			{
				visualGDBTestContainer.ExtendedInfo.CodeCoverage = list2.ToArray();
			}
			// Creates the output directory first so that SaveObject can write the file.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(context.OutputFile)));
			XmlTools.SaveObject(visualGDBTestContainer, context.OutputFile, AppHost.TestContainerSerializer);
		}
		return ret;
	}
}
