using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The package class that the IDE registers and loads, under the GUID that
    /// VisualGDBPackageCommon.ProvideActiveInstance asks the shell to load; all of its work is done
    /// by VisualGDBPackageCommon, whose constructor is protected for this class.
    /// </summary>
    // The debug engine and the port supplier of its launches, under the ids that the launches name
    // (AddIn.launchGDBPlatformsDebuggerHost: GDBDebugEngine.EngineGuid, GDBPortSupplier.Id); the
    // flags are what the engine's breakpoints, exception settings and attach handle.
    [ProvideObject(typeof(GDBDebugEngine))]
    [ProvideObject(typeof(GDBPortSupplier))]
    [ProvideDebugEngine(typeof(GDBDebugEngine), GDBDebugEngine.EngineIdText, GDBPortSupplier.IdText, AddressBP = 1, FunctionBP = 1, DataBP = 1, HitCountBP = 1, Exceptions = 1, Attach = 1)]
    [ProvidePortSupplier(typeof(GDBPortSupplier), null, GDBPortSupplier.IdText)]
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(ServiceGuids.ProjectGuidText)]
    public sealed class VisualGDBPackage : VisualGDBPackageCommon
    {
    }
}
