/*
 * Exported through MEF as a test container discoverer. The TestContainers getter walks every
 * loaded project and loads its settings, skipping projects with none. For each project it builds a
 * serializable container description and writes it as a .vgdbtestcontainer file into the cached
 * info directory. Each file is wrapped in a DiscoveredTestContainer. One container object per
 * project is reused across writes: its Target is reassigned before each write, and its
 * TestSetFiles is cleared after the integration copy. A failure in one project is traced and
 * skipped, and enumeration slower than 500 ms is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using MeldeTia.Tools;
using VisualGDBPackage2012;

using System.ComponentModel.Composition;

[Export(typeof(ITestContainerDiscoverer))]
public class VisualGDBTestContainerDiscoverer : ITestContainerDiscoverer
{
    private readonly EnvDTE.DTE m_DTE;
    EnvDTE.BuildEvents m_Builds;
    EventHandler m_TestContainersUpdated;

    /// <summary>
    /// A new Uri object is built on each read, always with the same value.
    /// </summary>
    public Uri ExecutorUri {
        get {
            return new Uri("executor://VisualGDB/TestRunner");
        }
    }

    /// <summary>
    /// Reading Kind can throw, so this returns "???" to keep the failure message below buildable.
    /// </summary>
    static string KindDescription(Project project)
    {
        try
        {
            return project.Kind;
        }
        catch (Exception)
        {
            return "???";
        }
    }

    public IEnumerable<ITestContainer> TestContainers
    {
        get {
            // Filled as projects succeed; whatever was collected is returned even if enumeration
            // itself fails part-way.
            List<ITestContainer> result = new List<ITestContainer>();
            try
            {
                DateTime start = DateTime.Now;
                VisualGDBPackage p = VisualGDBPackage.EnsurePackageLoaded();

                foreach (Project project in p.GetSolution(true).GetLoadedProjects(true))
                {
                    // Test set paths that do not exist on disk are dropped here, so hasTestSets
                    // reflects only files that are present.
                    var testSets = project.GetPropertyValue("VGDBTestSets").EnsureNotNull().Where(x => File.Exists(x)).ToArray();
                    try
                    {
                        VisualGDB.ProjectSettingsFileInfo files = project.VisualGDBGetSettingsFile(null);
                        bool hasTestSets = testSets.Length > 0;
                        var settings = VisualGDBProjectConfiguration.LoadSettings(files, hasTestSets);
                        // A project whose settings cannot be loaded produces no container file.
                        if (settings == null)
                            continue;

                        var info = BuildTools.GetProjectInfoForDebugging(project, settings);
                        var container = new VisualGDB.Backend.Subsystems.VisualGDBTestContainer
                        {
                            SettingsFile = files.SettingsFile,
                            ExtendedInfo = info,
                            TestSetFiles = testSets
                        };

                        // The integration file is written first, while TestSetFiles is still set,
                        // which gives it the "_integration" suffix.
                        if (hasTestSets)
                        {
                            AddSerializedTestContainerFile(result, project, settings, container, null);
                            container.TestSetFiles = null;  //Otherwise Test Explorer won't run tests from the same container with test sets and without them
                        }

                        // A project that exposes unit test targets gets one file per target;
                        // otherwise, or with an empty target list, it gets one untargeted file.
                        VC.IVCUnitTestTargetProvider tp = project.Object as VC.IVCUnitTestTargetProvider;
                        if (tp != null)
                        {
                            var projectTargets = tp.GetUnitTestTargets();

                            if (projectTargets != null && projectTargets.Length > 0)
                            {
                                foreach (VisualGDB.Backend.Subsystems.UnitTestTargetInfo f in projectTargets)
                                    AddSerializedTestContainerFile(result, project, settings, container, f);
                            }
                            else
                                AddSerializedTestContainerFile(result, project, settings, container, null);
                        }
                        else
                            AddSerializedTestContainerFile(result, project, settings, container, null);
                       
                    }
                    catch (Exception ex)
                    {
                        // Caught per project so the remaining projects are still enumerated.
                        DBGTools.TraceException(ex, "Test dicovery for " + KindDescription(project) + " failed");
                    }
                }

                var elapsed = DateTime.Now - start;

                if (elapsed.TotalMilliseconds > 500)
                    DBGTools.TraceLine(string.Format("Warning: test discovery took {0:F0} msec", elapsed.TotalMilliseconds));
            }
            catch (Exception ex)
            {
                DBGTools.TraceException(ex, "Project enumeration for test discovery failed");
            }

            return result;
        }
    }

    void AddSerializedTestContainerFile(List<ITestContainer> containers, Project project, VisualGDB.VisualGDBProjectSettings2 settings, VisualGDB.Backend.Subsystems.VisualGDBTestContainer container, VisualGDB.Backend.Subsystems.UnitTestTargetInfo target)
    {
        // Overwrites the Target left by any earlier call on the same container, so the serialized
        // bytes and the file name both reflect this target.
        container.Target = target;

        // WeakAcquire can return null, in which case nothing is written or added; a using block
        // accepts a null resource.
        using (VisualGDBProjectConfiguration context = VisualGDBProjectConfiguration.WeakAcquire(settings, container, true, null))
            if (context != null)
            {
                string optFile = null;

                if (!container.TestSetFiles.IsNullOrEmpty())
                    optFile = "_integration";                

                byte[] bytes = BSPEngine.XmlTools.SaveObjectToByteArray(container, new Type[0]);

                // A null target contributes an empty string, so project "Foo" with test sets gives
                // "Foo_integration.vgdbtestcontainer" and without them "Foo.vgdbtestcontainer".
                string file = Path.Combine(context.CachedInfoDirectory, project.Name + target?.Suffix + optFile + ".vgdbtestcontainer");

                // The file is rewritten only when its bytes differ, so an unchanged container
                // keeps its last-write time.
                if (!File.Exists(file) || !File.ReadAllBytes(file).SequenceEqual(bytes))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(context.CachedInfoDirectory));
                    File.WriteAllBytes(file, bytes);
                }


                // The project file value is passed as the source timestamp, and the test set files
                // become the extra files whose write times enter the comparison.
                containers.Add(new DiscoveredTestContainer(this, context.ProjectFile, file, container.TestSetFiles));
            }
    }

    static bool HasVisualGDBData(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging settings)
    {
		if(settings==null)
			return false;

		if(settings.TargetPath==null && (settings.DependentArtifacts?.Count ?? 0)==0 && settings.CMakeInfo==null && (settings.ExtraProjectVariables?.Entries?.Length ?? 0) == 0)
			return false;

		return true;
    }

    void OnBuildOrClean(EnvDTE.vsBuildScope Scope, EnvDTE.vsBuildAction Action)
    {
        if (m_TestContainersUpdated != null)
            m_TestContainersUpdated(this, EventArgs.Empty);
    }

    #region ITestContainerDiscoverer Members

    /// <summary>
    /// Backed by m_TestContainersUpdated, which the handlers in this class invoke so that
    /// subscribers query TestContainers again.
    /// </summary>
    public event EventHandler TestContainersUpdated
    {
        add
        {
            m_TestContainersUpdated += value;
        }
        remove
        {
            m_TestContainersUpdated -= value;
        }
    }

    #endregion

    void OnProjectChanged(string path)
    {
        if (m_TestContainersUpdated != null)
            m_TestContainersUpdated(this, EventArgs.Empty);
    }
}
