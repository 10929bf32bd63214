/*
 * Base class for tasks that need VisualGDBAssemblyLocator initialized when they are constructed.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using VisualGDB.MSBuild;
using VisualGDB.Backend;

namespace Dravidor.Build.Tasks
{
    public abstract class RemoteTaskBase : Task
    {
        public RemoteTaskBase()
        {
            VisualGDBAssemblyLocator.Initialize();
        }
    }
}
