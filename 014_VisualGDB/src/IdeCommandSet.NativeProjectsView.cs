/*
 * Nested command handlers and a project wrapper used by IdeCommandSet. CustomShortcutList caches
 * one shortcut taken from the session monitor and raises StatusChanged when its state changes.
 * Small command classes open tool windows, add watch expressions or export a project template
 * after saving the solution. IntegrationTestContext holds a DTE project by its full path and looks
 * it up again whenever addIn.ProjectLoadDepth changes, counting each lookup as a revision.
 * ProjectConfiguration reads that revision to drop its cached configuration, and
 * ProjectReloadGuard saves the project, holds back file-change handling, then reloads the project
 * and clears the wrapper's caches when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using EnvDTE;
using VSLangProj;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.VCProjectEngine;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.Add_In;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
    private partial class CustomShortcutList : IProjectService, IMenuHost
    {
        public CustomShortcutList(IdeCommandSet addIn)
        {
            this.addIn = addIn;
        }

        public object[] Shortcuts
        {
            get
            {
                // Returns the whole list for the current project scope filter; the selected item
                // that the same call reports is thrown away here.
                return addIn.sessionMonitor.GetCustomShortcutList(VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter.CurrentSelection, out DynamicMenuItem ignored);
            }
        }

        public object CustomShortcut
        {
            get
            {
                try
                {
                    // While the session monitor is unavailable, null is returned and the cache is
                    // left as it is. State raises StatusChanged only if it was not already
                    // Unavailable.
                    if (!addIn.sessionMonitor.Available)
                    {
                        State = ItemState.Unavailable;
                        return null;
                    }

                    // The list is queried only while nothing is cached. A shortcut cached here or
                    // by the setter is returned on every later read until the setter replaces it.
                    if (cachedShortcut == null)
                    {
                        ShortcutListViewModel[] shortcuts = addIn.sessionMonitor.GetCustomShortcutList(VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter.CurrentSelection, out DynamicMenuItem selected);
                        // The monitor's selected item wins; otherwise the first list entry is
                        // used. A null or empty list leaves the cache null, so the next read
                        // queries again.
                        cachedShortcut = selected ?? shortcuts?.FirstOrDefault();
                    }

                    if (cachedShortcut != null)
                    {
                        State = ItemState.Available;
                        return cachedShortcut;
                    }

                    State = ItemState.Unavailable;
                    return null;
                }
                catch (Exception e)
                {
                    // Errors are logged and null is returned, but State keeps its previous value.
                    Diagnostics2.Log.Error(e, "failed to handle custom shortcut list");
                    return null;
                }
            }

            set
            {
                // A value that is not a DynamicMenuItem, including null, clears the cache, so the
                // next read of the getter queries the list again.
                cachedShortcut = value as DynamicMenuItem;
            }
        }

        public ItemState State
        {
            get => state;
            set
            {
                // Returning early on an equal value means subscribers hear StatusChanged only on a
                // real transition, such as Available to Unavailable.
                if (state == value)
                    return;

                state = value;
                statusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ItemState ActiveState => ItemState.Available;

        public event EventHandler StatusChanged
        {
            add
            {
                EventHandler existing, desired;
                // Lock-free subscribe. The current delegate is read and a combined one is built.
                // CompareExchange stores it only if no other thread replaced the field in between;
                // otherwise the loop retries with the newer value.
                do
                {
                    existing = statusChanged;
                    desired = (EventHandler)Delegate.Combine(existing, value);
                } while (Interlocked.CompareExchange(ref statusChanged, desired, existing) != existing);
            }

            remove
            {
                // Same retry loop as add, using Delegate.Remove. Removing a handler that was never
                // added leaves the list unchanged.
                EventHandler existing, desired;
                do
                {
                    existing = statusChanged;
                    desired = (EventHandler)Delegate.Remove(existing, value);
                } while (Interlocked.CompareExchange(ref statusChanged, desired, existing) != existing);
            }
        }

        public event EventHandler Refreshed
        {
            add
            {
                EventHandler existing, desired;
                // Same compare-and-swap retry as StatusChanged, applied to the refreshed field.
                do
                {
                    existing = refreshed;
                    desired = (EventHandler)Delegate.Combine(existing, value);
                } while (Interlocked.CompareExchange(ref refreshed, desired, existing) != existing);
            }

            remove
            {
                EventHandler existing, desired;
                do
                {
                    existing = refreshed;
                    desired = (EventHandler)Delegate.Remove(existing, value);
                } while (Interlocked.CompareExchange(ref refreshed, desired, existing) != existing);
            }
        }

        public void Activate4()
        {
            // Runs only what is already cached and does not query the list itself. If no read of
            // CustomShortcut has filled the cache, nothing happens.
            cachedShortcut?.Execute();
        }

        public ExtendedMenuCommands CreateCommand()
        {
            // Binds this host to the combo box, its item list and the perform command, in that
            // order.
            return new ExtendedMenuCommands(this, CommandIds.CustomShortcutCombo, CommandIds.CustomShortcutComboList, CommandIds.PerformCustomShortcut);
        }
    }

    #region Show C++ engine status

    class ShowCppEngineStatus : BuildTracker
    {
        public ShowCppEngineStatus(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.ShowEnabledNotSupporting, false, CommandGroup.ShowCppEngineStatus, null)
        {
        }

        public override void Execute()
        {
            // The callback refreshes the window's data context each time it is shown, so the
            // status it displays is current rather than left from an earlier opening.
            AddIn.cppEngineStatusWindow.ShowToolWindow(c =>
            {
                c.UpdateDataContext();
            }, ToolWindowActivationMode.Activate);
        }
    }

    #endregion

    #region Show VisualGDB diagnostics

    class ShowDiagnosticsConsole : BuildTracker
    {
        public ShowDiagnosticsConsole(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.ShowEnabledNotSupporting, false, CommandGroup.ShowDiagnosticsConsole, null)
        {
        }

        public override void Execute()
        {
            // No callback is needed; the window is only brought up and activated.
            AddIn.diagnosticsWindow.ShowToolWindow(null, ToolWindowActivationMode.Activate);
        }
    }
    #endregion

    #region Export Project Template

    class ExportProjectTemplate : BuildTracker
    {
        public ExportProjectTemplate(IdeCommandSet parent) : base(parent, BuildTracker.CommandCategory.ShowOnlyIfSupported, false, CommandGroup.ExportProjectTemplate, null)
        {
        }

        /// <summary>
        /// Gets IVsSolution through the DTE object used as an OLE service provider, then
        /// force-saves with no hierarchy, so the request applies to the solution. Any result other
        /// than S_OK is logged as eight hex digits (for example -1 prints as 0xffffffff) and
        /// returns false.
        /// </summary>
        static bool SaveUnsavedProjects(DTE dte)
        {
            ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);

            var solution = (IVsSolution)serviceProvider.GetService(typeof(SVsSolution));

            var result = solution.SaveSolutionElement((uint)__VSSLNSAVEOPTIONS.SLNSAVEOPT_ForceSave, null, 0);

            if (result != VSConstants.S_OK)
            {
                Diagnostics2.Log.Info($"Canceling project template export, SaveSolutionElement() returned 0x{result:x8}");
                return false;
            }

            return true;

        }

        public override void Execute()
        {
            try
            {
                // Both the edition check and any later failure end in the catch below, which shows
                // the exception to the user.
                if (!EditionChecker.IsAvailable(EditionChecker.Edition.ProjectTemplates, false))
                    throw new Exception("This feature requires the Custom edition or higher");

                // The export window opens only after the save succeeds. A failed save returns
                // quietly, and the only trace is the log line.
                if (!SaveUnsavedProjects(AddIn.Dte2))
                    return;

                ExtensionHost.ShowDialog(new VisualGDB.Common_GUI.WPF.TemplateExportWindow());
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex);
            }
        }

        public override bool Enabled
        {
            get => base.Enabled;
            // Setting true turns into false when the edition lacks project templates, so the
            // command cannot be enabled on a lower edition.
            set => base.Enabled = value && EditionChecker.IsAvailable(EditionChecker.Edition.ProjectTemplates, false);
        }
    }

    #endregion

    #region Add Visual Watch

    internal class AddVisualWatch : VisualGDBCommand
    {
        /// <summary>
        /// Set from outside this class. IsVisible reports this one flag as both visibility and
        /// enabled state.
        /// </summary>
        internal bool Available = false;
        readonly IdeCommandSet _AddIn;

        public AddVisualWatch(IdeCommandSet parent) : base(parent.PackageCommon, CommandID.AddVisualWatch)
        {
            _AddIn = parent;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        override public void Execute(object obj)
        {
            // Only a non-null expression under the cursor opens the window. The callback adds it
            // with -1 and an Unknown scalar type, passed as given.
            var expr = Package.GetExpressionUnderCursor(obj);
            if (expr != null)
                _AddIn.visualWatchWindow.ShowForReason(VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchActivationReason.AddNew,
                    (VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl w) => w.Controller.AddVisualWatch(expr, -1, VisualGDBExtensibility.LiveWatch.ScalarVariableType.Unknown));
        }
    }

    #endregion

    #region Add Live Variable

    internal class AddLiveVariableCmd : VisualGDBCommand
    {
        internal bool Available = false;
        readonly IdeCommandSet _AddIn;

        public AddLiveVariableCmd(IdeCommandSet parent) : base(parent.PackageCommon, CommandID.AddLiveVariable)
        {
            _AddIn = parent;
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        public override void Execute(object obj)
        {
            var expr = Package.GetExpressionUnderCursor(obj);
            if (expr != null)
                _AddIn.liveWatchWindow.ShowForReason(VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason.AddNew,
                    (VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl w) =>
                    {
                        // The callback runs inside the window code, so failures are reported to
                        // the user here instead of propagating back to Execute.
                        try { w.Controller.AddLiveVariable(expr); }
                        catch (Exception ex) { Dialogs2.ReportException(ex); }
                    });

            // Unlike AddVisualWatch, the base Execute runs even when no expression was found under
            // the cursor.
            base.Execute(obj);
        }
    }

    #endregion

    #region Project Reports

    /// <summary>
    /// Carries the path that was looked up, so callers can tell which project could not be
    /// resolved.
    /// </summary>
    private class ProjectNotFoundException : Exception
    {
        public readonly string projectName;
        public ProjectNotFoundException(string expectedPath) : base("VSProjectWrapper: project object not found")
        {
            projectName = expectedPath;
        }
    }

    public class IntegrationTestContext : VcProjectSource, IProjectHandle, ICallingNative
    {
        private readonly IdeCommandSet addIn;
        private Project project;
        /// <summary>
        /// The addIn.ProjectLoadDepth value recorded at the last lookup; a different current value
        /// forces RefreshProject to look the project up again.
        /// </summary>
        private int configurationVersion;
        /// <summary>
        /// Incremented on each lookup and exposed as ProjectRevision, so holders of cached
        /// configurations can tell that the project object changed.
        /// </summary>
        private int reloadCount;
        private VisualGDB.Interfaces.Plugins.IVCProject cachedVcProject;
        private string projectFullName;

        void RefreshProject()
        {
            // Example: built at depth 3, the next access at depth 4 looks the project up by file
            // name, clears the VC wrapper, records 4 and raises reloadCount from 0 to 1. A null
            // project, as left by ProjectReloadGuard.Dispose, also forces this path.
            if (project == null || configurationVersion != addIn.ProjectLoadDepth)
            {
                project = ProjectFinder.GetProjectByFileName(addIn.Dte, projectFullName);

                if (project == null)
                {
                    // If the lookup fails, the solution is reloaded and the lookup is tried once
                    // more. If it is still null, project stays null, so the next call retries.
                    ReloadSolution();
                    project = ProjectFinder.GetProjectByFileName(addIn.Dte, projectFullName);
                }

                cachedVcProject = null;
                configurationVersion = addIn.ProjectLoadDepth;
                reloadCount++;
            }
        }

        /// <summary>
        /// Does a fresh lookup without touching the cached project or the revision counter.
        /// </summary>
        public bool IsProjectMissing() => ProjectFinder.GetProjectByFileName(addIn.Dte, projectFullName) == null;

        void ReloadSolution()
        {
            string pathName = addIn.Dte2.Solution.FullName;
            Diagnostics2.Log.Info("Trying to reload solution (" + pathName + ") to work around vs project reloading bug...");
            // An unnamed solution gets a path built from the first project that has one; for
            // example app/app.vcxproj gives app/app.sln. The method throws when no project has a
            // path.
            if (pathName == "")
            {
                string projectName = addIn.Dte2.Solution.Projects.OfType<Project>().FirstOrDefault(p => !string.IsNullOrEmpty(p.FullName))?.FullName;
                if (string.IsNullOrEmpty(projectName))
                    throw new Exception("Cannot save a solution without any projects");

                pathName = Path.ChangeExtension(projectName, ".sln");
            }

            try
            {
                // Each project is saved on its own. Failed saves, and failure of the enumeration
                // itself, are swallowed so the reload still goes ahead.
                foreach (Project p in new DebuggerBridge.ProjectEnumerator(addIn.Dte2).AllProjects)
                    try { p.Save(""); } catch { }
            }
            catch { }

            // SaveAs runs only when the solution has unsaved changes, so a solution already on
            // disk keeps its path.
            if (!addIn.Dte2.Solution.Saved)
                addIn.Dte2.Solution.SaveAs(pathName);

            try
            {
                // The counter stays raised during close and reopen, and finally restores it even
                // if Open throws. DoEvents pumps queued UI messages between the steps.
                ++addIn.activeOperationCount;
                System.Windows.Forms.Application.DoEvents();
                addIn.Dte2.Solution.Close(false);
                System.Windows.Forms.Application.DoEvents();
                addIn.Dte2.Solution.Open(pathName);
                System.Windows.Forms.Application.DoEvents();
            }
            finally
            {
                --addIn.activeOperationCount;
            }
        }

        internal Project Project3
        {
            get
            {
                // Every member that goes through Project3 sees a project object that is current
                // for the present load depth. The result may be null if both lookups failed.
                RefreshProject();
                return project;
            }
        }

        public IntegrationTestContext(IdeCommandSet addIn, Project project)
        {
            this.project = project;
            // Recording the current depth means the first access reuses the given project instead
            // of looking it up. projectFullName is read once and stays the lookup key from then
            // on.
            configurationVersion = addIn.ProjectLoadDepth;
            this.addIn = addIn;
            projectFullName = project.FullName;
        }

        /// <summary>
        /// Compares object references, so this becomes false after a reload until both sides refer
        /// to the same new project object.
        /// </summary>
        public bool IsCurrent => addIn.StartupProject == Project3;
        public string ProjectName => Project3.Name;

        public IEnumerable<IProjectHandle> EnumerateReferences(bool includeIndirect)
        {
            // Results are gathered in a list before yielding because C# does not allow yield
            // return inside a try block that has a catch. The build dependency whose project file
            // name equals this project's path supplies the required projects, and each is wrapped
            // by addIn.WrapProject.
            if (includeIndirect)
            {
                List<IProjectHandle> referencedProjects = new List<IProjectHandle>();
                try
                {
                    BuildDependencies dependencies = Project3.DTE.Solution.SolutionBuild.BuildDependencies;
                    string fileName = Project3.FullName;

                    foreach (BuildDependency projectBuildDependency in dependencies)
                    {
                        // Dependencies without a project, or belonging to other projects, are
                        // skipped; only this project's entry contributes references.
                        if (projectBuildDependency.Project == null || projectBuildDependency.Project.FileName != fileName) continue;

                        try
                        {
                            foreach (Project referencedProject in (object[])projectBuildDependency.RequiredProjects)
                                try { referencedProjects.Add(addIn.WrapProject(referencedProject, true)); }
                                catch (Exception e) { Diagnostics2.Log.Error(e, "Failed to query project settings file location for a referenced project"); }
                        }
                        catch (Exception e) { Diagnostics2.Log.Error(e, "Failed to query project references"); }
                    }

                }
                catch (Exception e)
                {
                    Diagnostics2.Log.Error(e, "Failed to enumerate referenced projects");
                }

                foreach (IProjectHandle p in referencedProjects)
                    yield return p;
            }
            else
            {
                // Only VSProject objects expose References; other project types yield nothing.
                if (!(Project3.Object is VSProject vsProject)) yield break;
                foreach (Reference reference in vsProject.References)
                {
                    // Each reference identity is resolved against this project's directory. For
                    // example, directory src/app with identity ../lib/lib.vcxproj gives the full
                    // path of src/lib/lib.vcxproj. References with no loaded project are skipped.
                    string sourceProjectPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Project3.FullName), reference.Identity));
                    Project referencedProject = ProjectFinder.GetProjectByFileName(addIn.Dte, sourceProjectPath);
                    if (referencedProject == null) continue;
                    yield return new IntegrationTestContext(addIn, referencedProject);
                }
            }
        }

        public object ProjectObject => Project3;
        public string FullPath => projectFullName;

        public string ActiveConfigurationName
        {
            get
            {
                SolutionContext context = ProjectFinder.GetSolutionContext(addIn.Dte, Project3);
                if (context == null)
                    return null;
                // Gives a combined name such as Debug|Win32, the same form that
                // NameIncludingPlatform is compared against below. Null when the project has no
                // solution context.
                return context.ConfigurationName + "|" + context.PlatformName;
            }
        }

        public SolutionConfigurationKey ConfigurationContext
        {
            get
            {
                SolutionContext context = ProjectFinder.GetSolutionContext(addIn.Dte, Project3);
                if (context == null)
                    return default(SolutionConfigurationKey);
                return new SolutionConfigurationKey(context.ConfigurationName, context.PlatformName);
            }
        }

        public string UniqueName => Project3.UniqueName;

        public VisualGDB.ProjectSettingsFileInfo GetSettingsFileInfo(IBuildConfiguration configuration = null)
        {
            // A given configuration passes its full name to choose the settings file; null uses
            // the lookup's default.
            var settingsFile = ProjectFinder.GetProjectSettingsFileLocation(Project3, false, configuration != null ? configuration.GetKey().GetFullName() : null);
            return ProjectDescriptor.Create(settingsFile);
        }

        /// <summary>
        /// Does nothing when the command instance has not been created.
        /// </summary>
        public void RunPerformanceSession() => IdeCommandSet.LaunchPerformanceSession.CommandInstance?.DoExecute(Project3);

        public VisualGDB.Interfaces.Plugins.IVCProject VcProject
        {
            get
            {
                // A re-lookup clears cachedVcProject, so the wrapper is rebuilt for the new
                // project object. Otherwise the cached wrapper is reused.
                RefreshProject();

                if (cachedVcProject == null)
                {
                    if (addIn == null)
                        throw new NullReferenceException("VSProjectWrapper: _Instance not set");
                    if (addIn.Dte2 == null)
                        throw new NullReferenceException("VSProjectWrapper: DTE object not found");
                    if (addIn.Dte2.Solution == null)
                        throw new NullReferenceException("VSProjectWrapper: solution object not defined");
                    // A project that is still missing after the reload attempt is reported with
                    // its expected path.
                    if (Project3 == null)
                        throw new ProjectNotFoundException(projectFullName);

                    cachedVcProject = VcProjectProvider.WrapProject(addIn.Dte.Solution, Project3);
                }
                return cachedVcProject;
            }
        }

        public void AddConfigurationRow(string oldName, string newName)
        {
            Project3.ConfigurationManager.AddConfigurationRow(oldName, newName, true);
        }

        public void Save2()
        {
            Project3.Save("");
        }

        public void LockProject()
        {
            // Creating and disposing the guard at once performs a full check-out, save and reload
            // cycle. The project and VC wrapper are re-resolved on their next access.
            using (CreateReloadScope())
            {
            }
        }

        public int ProjectRevision
        {
            get
            {
                // Refreshing before reading makes a pending depth change raise the counter before
                // callers compare it.
                RefreshProject();
                return reloadCount;
            }
        }

        public VCProject VcProjectObject => Project3.Object as VCProject;
        /// <summary>
        /// Yields an empty sequence when the project is not a VCProject or its Files are not an
        /// IVCCollection.
        /// </summary>
        public IEnumerable<VCFile> VcFiles => (VcProjectObject?.Files as IVCCollection)?.OfType<VCFile>() ?? new VCFile[0];
        /// <summary>
        /// Each configuration is wrapped with its parsed key and already filled in, so no name
        /// lookup is needed until the revision changes.
        /// </summary>
        public IBuildConfiguration[] Configurations => VcProject?.Configurations?.Select(CreateConfiguration).ToArray();

        public string ExpandMacros(string input)
        {
            // Matches the active name, such as Debug|Win32. It throws, naming that active name,
            // when no configuration matches or the wrapper has none.
            VisualGDB.Interfaces.Plugins.IVCConfiguration configuration = VcProject?.Configurations?.FirstOrDefault(MatchesActiveConfiguration);
            if (configuration == null)
                throw new Exception("No such configuration: " + ActiveConfigurationName);
            return configuration.ExpandMacros(input);
        }

        public string[] GetPropertyValues(string propertyName)
        {
            object model = GetProjectModel();
            // The MSBuild model answers first when present; otherwise the addIn helper reads the
            // values from the DTE project.
            if (model is MSBuildProjectModel msbuildModel)
                return msbuildModel.GetPropertyValues(propertyName);
            return addIn.GetProjectPropertyValues(Project3, propertyName);
        }

        public VisualGDB.Interfaces.Plugins.IProjectEditContext CreateEditContext(string description = null)
            => new ProjectEditContext(this, description);

        public IDisposable CreateReloadScope() => new ProjectReloadGuard(this);

        public IBuildConfiguration GetConfiguration(SolutionConfigurationKey key, bool throwIfMissing = true)
        {
            // Only checks that the configuration exists. The returned object is created without a
            // VC configuration and resolves it by name on first use.
            if (VcProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == key.GetFullName()) == null)
            {
                if (throwIfMissing)
                    throw new Exception(projectFullName + " does not contain a configuration called " + key.GetFullName());
                return null;
            }

            return new ProjectConfiguration(this, key, null);
        }

        /// <summary>
        /// Null when the project object is not a VirtualProjectNode.
        /// </summary>
        public ProjectReference GetProjectModel() => (Project3.Object as VirtualProjectNode)?.HostProject;

        public IProjectSettingsLock OpenSettings(bool writable)
        {
            VisualGDB.ProjectSettingsFileInfo info = GetSettingsFileInfo(null);
            // The settings file must already exist; this method never creates it.
            if (!info.SettingsFileExists)
                throw new Exception(info.SettingsFile + " does not exist");

            // A writable scope saves the settings when disposed.
            return new ProjectSettingsScope(SettingsLoader.ReadSettingsFileOrThrow(info), writable);
        }

        private ProjectConfiguration CreateConfiguration(VisualGDB.Interfaces.Plugins.IVCConfiguration vcConfiguration)
            => new ProjectConfiguration(this, SolutionConfigurationKey.Parse(vcConfiguration.NameIncludingPlatform), vcConfiguration);

        private bool MatchesActiveConfiguration(VisualGDB.Interfaces.Plugins.IVCConfiguration configuration)
            => configuration.NameIncludingPlatform == ActiveConfigurationName;

        /// <summary>
        /// Constructing one saves the project and stops the parent from reacting to changes to the
        /// project file. Disposing it reloads the project and clears the owner's cached objects.
        /// </summary>
        private class ProjectReloadGuard : IDisposable
        {
            public string FullName;
            private IntegrationTestContext owner;
            private IVsPersistHierarchyItem2 hierarchyItem;
            private uint itemId;

            private readonly string uniqueName;

            public ProjectReloadGuard(IntegrationTestContext proj)
            {
                owner = proj;
                Project project = owner.Project3;
                FullName = project.FullName;

                try
                {
                    // Check-out happens only for files under source control. Failure is logged,
                    // and the save below still runs.
                    if (proj.addIn.Dte.SourceControl.IsItemUnderSCC(FullName))
                        proj.addIn.Dte.SourceControl.CheckOutItem(FullName);
                }
                catch (Exception e) { Diagnostics2.Log.Error(e, "Failed to check out project file: " + FullName); }

                // The save runs before file changes are ignored, so the file on disk matches the
                // project before the caller edits it.
                project.Save("");

                var solution = owner.addIn.PackageCommon.GetService<SVsSolution, IVsSolution>();
                uniqueName = project.UniqueName;

                solution.GetProjectOfUniqueName(uniqueName, out IVsHierarchy hier);

                // The project's root node gives its parent hierarchy and its item ID inside that
                // parent. Reload and file-change ignoring are requested through the parent for
                // that ID.
                hier.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchy, out var parent);
                hier.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchyItemid, out var parentItem);

                hierarchyItem = parent as IVsPersistHierarchyItem2;
                try
                {
                    // The item ID may come boxed as uint or int. A negative int is cast to its
                    // unsigned bit pattern, so -2 becomes 4294967294; any other type throws.
                    itemId = Convert.ToUInt32(parentItem);
                }
                catch
                {
                    try
                    {
                        itemId = (UInt32)Convert.ToInt32(parentItem);
                    }
                    catch
                    {
                        throw new Exception("Unexpected parent hierarchy ID: " + parentItem?.ToString());
                    }
                }

                // From here until Dispose, changes to the project file do not trigger the parent's
                // own reload handling.
                hierarchyItem.IgnoreItemFileChanges(itemId, 1);

            }

            public void Dispose()
            {
                try
                {
                    // pendingCount stays raised for the whole reload and is lowered in the outer
                    // finally, even on failure.
                    owner.addIn.pendingCount++;
                    try
                    {
                        hierarchyItem.ReloadItem(itemId, 0);
                    }
                    finally
                    {
                        // File-change handling is turned back on even if ReloadItem throws.
                        hierarchyItem.IgnoreItemFileChanges(itemId, 0);
                    }
                    ProjectFinder.GetProjectByFileName(owner.addIn.Dte, FullName);
                    // Clearing the cached project makes the next Project3 access look it up again,
                    // which also raises the revision. On failure, the catch below clears the same
                    // caches before rethrowing.
                    owner.project = null;
                    owner.cachedVcProject = null;
                    // Once the project is reloaded, the C++ language service, if present, is
                    // attached again by path.
                    owner.addIn.PackageCommon.GetCppLanguageServiceInstance()?.ReattachToProject(owner.projectFullName);
                }
                catch
                {
                    owner.project = null;
                    owner.cachedVcProject = null;
                    throw;
                }
                finally { owner.addIn.pendingCount--; }
            }
        }

        /// <summary>
        /// Saves the wrapped settings on Dispose only if it was opened writable or EnableSave was
        /// called later. SaveOrThrow lets save errors leave Dispose.
        /// </summary>
        private class ProjectSettingsScope : IProjectSettingsLock, IDisposable
        {
            private VisualGDBProjectSettings2 settings;
            private bool saveOnDispose;

            public ProjectSettingsScope(VisualGDBProjectSettings2 settings, bool writable)
            {
                this.settings = settings;
                saveOnDispose = writable;
            }

            public VisualGDBProjectSettings2 Settings4 => settings;

            public void Dispose()
            {
                if (saveOnDispose) settings.SaveOrThrow();
            }

            public void EnableSave()
            {
                saveOnDispose = true;
            }
        }
    }

    private class ProjectConfiguration : IBuildConfiguration
    {
        /// <summary>
        /// The owner's ProjectRevision when configuration was last set; a mismatch makes the getter
        /// look it up again.
        /// </summary>
        private int configurationRevision;
        private VisualGDB.Interfaces.Plugins.IVCConfiguration configuration;
        private IntegrationTestContext owner;
        private SolutionConfigurationKey configurationName;

        public ProjectConfiguration(IntegrationTestContext proj, SolutionConfigurationKey config, VisualGDB.Interfaces.Plugins.IVCConfiguration vcConfig = null)
        {
            owner = proj;
            configuration = vcConfig;
            // Reading ProjectRevision calls RefreshProject first, so the stored value already
            // reflects any pending reload.
            configurationRevision = proj.ProjectRevision;
            ConfigurationId = config;
        }

        /// <summary>
        /// Uses the owner's active configuration, or the default key when the project has no
        /// solution context.
        /// </summary>
        public ProjectConfiguration(IntegrationTestContext proj) : this(proj, proj.ConfigurationContext, null)
        {
        }

        public VisualGDB.Interfaces.Plugins.IVCConfiguration Configuration
        {
            get
            {
                // Example: created at revision 2; after a reload the revision is 3, so the
                // configuration is found again by its full name. First throws when no
                // configuration with that name remains.
                if (configuration == null || configurationRevision != owner.ProjectRevision)
                    configuration = owner.VcProject.Configurations.First(MatchesName);
                return configuration;
            }
        }

        public string ExplicitSysroot
        {
            get
            {
                // Reads the ExplicitSysroot property from the LinuxGeneral rule of this
                // configuration, passing true as given.
                return Configuration.GetCustomPropertyValue("LinuxGeneral", "ExplicitSysroot", true);
            }
        }

        public SolutionConfigurationKey ConfigurationId
        {
            get => configurationName;
            private set => configurationName = value;
        }

        public IProjectHandle Project2 => owner;

        /// <summary>
        /// Always null for this kind of configuration.
        /// </summary>
        public KnownSourcesConfiguration Settings2 => null;

        public string[] GetIntelliSenseDirectories()
        {
            // Runs the design-time target and converts the slashes in each returned item's
            // relative path.
            return Configuration.BuildDesignTimeTargets(new[] { "GetAnnotatedIntelliSenseDirectories" }).GetTargetOutput("GetAnnotatedIntelliSenseDirectories").Items.Select(n => FilePathsType.ConvertSlashes(n.RelativePath)).ToArray();
        }

        public void Remove() => Configuration.Remove();

        bool MatchesName(VisualGDB.Interfaces.Plugins.IVCConfiguration config)
        {
            // The key's full name has the same Name|Platform form that NameIncludingPlatform uses.
            return config.NameIncludingPlatform == ConfigurationId.GetFullName();
        }
    }
    #endregion
}
