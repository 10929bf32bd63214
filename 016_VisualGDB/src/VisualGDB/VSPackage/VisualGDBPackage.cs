using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The package class that the IDE registers and loads, under the GUID that
    /// VisualGDBPackageCommon.ProvideActiveInstance asks the shell to load; all of its work is done
    /// by VisualGDBPackageCommon, whose constructor is protected for this class.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(ServiceGuids.ProjectGuidText)]
    public sealed class VisualGDBPackage : VisualGDBPackageCommon
    {
    }
}
