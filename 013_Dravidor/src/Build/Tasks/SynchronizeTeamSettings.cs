/*
 * Synchronizes team settings through BuildHelper after initializing the assembly locator. There is
 * no catch here, so exceptions fail the build.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Dravidor.Build.Tasks
{
    public class SynchronizeTeamSettings : Task
    {
        public SynchronizeTeamSettings()
        {
            VisualGDBAssemblyLocator.Initialize();
        }

        public override bool Execute()
        {
            VisualGDB.MSBuild.BuildHelper.SynchronizeTeamSettings();
            return true;
        }
    }
}
