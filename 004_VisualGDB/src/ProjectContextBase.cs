/*
 * Gives a project context that is backed directly by a CMake project model: build info, settings
 * and name are all read from that model, and no source build target is provided.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal abstract partial class ProjectContextBase : IDisposable, IDataSourceContext, IProjectContext
{
    public class DirectProjectContext : ProjectContextBase
    {
        public DirectProjectContext(CMakeProjectModel project, Subsystem s) : base(s)
        {
            _project = project;
        }

        protected override IDELevelProjectInfoForBuilding GetProjectInfo()
        {
            // Builds the IDE-level build info from the model each time it is requested, passing
            // null as the single argument.
            return _project.CreateProjectInfoForIDEBuilds(null);
        }

        protected override VisualGDBProjectSettings2 GetProjectSettings()
        {
            return _project.ProjectSettings;
        }

        public override CMakeProjectModel Target => _project;
        public override BuildTarget3 Source => null;
        public override string ProjectName => _project.Name;
        CMakeProjectModel _project;
    }
}
