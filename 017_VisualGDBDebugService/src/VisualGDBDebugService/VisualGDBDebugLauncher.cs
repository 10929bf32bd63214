/*
 * Exported as a debug launch provider that accepts every launch request and produces one launch
 * target per request. QueryDebugTargets takes the project file path and the configuration's
 * Platform dimension and passes them to ProjectWindowsController.DetectDebugOptions, which yields
 * the engine options string and the engine and port supplier GUIDs. DebugLaunchSettings carries
 * those three values plus the caller's launch options. All its other properties return constants
 * or empty values.
 */
using System;
using System.Collections.Generic;

using VisualGDBPackage2012;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.Project.Debuggers;
using Microsoft.VisualStudio.Project.VS.Debuggers;

namespace VisualGDBDebugService
{
    /// <summary>
    /// The name given here is the key under which the project system finds this provider.
    /// </summary>
    [ExportDebugger("VisualGDBDebugger")]
    public class VisualGDBDebugLauncher
        : DebugLaunchProviderBase
    {
        /// <summary>
        /// Never refuses, so any failure to start shows up later, in QueryDebugTargets or in the
        /// engine.
        /// </summary>
        public override bool CanLaunch(DebugLaunchOptions launchOptions)
        {
            return true;
        }

        public override IDebugLaunchSettings[] QueryDebugTargets(DebugLaunchOptions launchOptions)
        {
            // Path of the unconfigured project file, shared by all of its configurations.
            string filename = ConfiguredProject.UnconfiguredProject.FullPath;

            Guid engineGuid, portGuid;

            // The cast exposes the string indexer, which throws KeyNotFoundException if the
            // configuration has no Platform dimension.
            string options = ProjectWindowsController.DetectDebugOptions(filename, ((System.Collections.Generic.IReadOnlyDictionary<string, string>)ConfiguredProject.ProjectConfiguration.Dimensions)["Platform"], out engineGuid, out portGuid);

            return new IDebugLaunchSettings[] { new DebugLaunchSettings(engineGuid, portGuid, options, launchOptions) };
        }

        /// <summary>
        /// Immutable holder whose engine GUID, port supplier GUID, options and launch options are
        /// set once by the constructor.
        /// </summary>
        class DebugLaunchSettings : IDebugLaunchSettings
        {
            Guid debugEngineGuid;
            string engineOptions;
            Guid portSupplierGuid;
            readonly DebugLaunchOptions _LaunchOptions;

            public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
            {
                this.debugEngineGuid = debugEngineGuid;
                this.portSupplierGuid = portSupplierGuid;
                this.engineOptions = engineOptions;
                this._LaunchOptions = launchOptions;
            }

            IList<Guid> IDebugLaunchSettings.AdditionalDebugEngines
            {
                get { return null; }
            }

            string IDebugLaunchSettings.Arguments
            {
                get { return ""; }
            }

            string IDebugLaunchSettings.CurrentDirectory
            {
                get { return ""; }
            }

            IDictionary<string, string> IDebugLaunchSettings.Environment
            {
                get { return null; }
            }

            string IDebugLaunchSettings.Executable
            {
                // A fixed string, nothing in this class derives it from the project.
                get { return "unused.exe"; }
            }

            Guid IDebugLaunchSettings.LaunchDebugEngineGuid
            {
                get { return debugEngineGuid; }
            }

            DebugLaunchOperation IDebugLaunchSettings.LaunchOperation
            {
                // Requests a new process rather than an attach, which matches ProcessId being 0.
                get { return DebugLaunchOperation.CreateProcess; }
            }

            DebugLaunchOptions IDebugLaunchSettings.LaunchOptions
            {
                get { return _LaunchOptions; }
            }

            string IDebugLaunchSettings.Options
            {
                get { return engineOptions; }
            }

            string IDebugLaunchSettings.PortName
            {
                // Port name used together with the port supplier GUID from DetectDebugOptions.
                get { return "$default"; }
            }

            Guid IDebugLaunchSettings.PortSupplierGuid
            {
                get { return portSupplierGuid; }
            }

            int IDebugLaunchSettings.ProcessId
            {
                get { return 0; }
            }

            Guid IDebugLaunchSettings.ProcessLanguageGuid
            {
                get { return Guid.Empty; }
            }

            string IDebugLaunchSettings.RemoteMachine
            {
                get { return null; }
            }

            bool IDebugLaunchSettings.SendToOutputWindow
            {
                get { return false; }
            }

            IntPtr IDebugLaunchSettings.StandardErrorHandle
            {
                get { return IntPtr.Zero; }
            }

            IntPtr IDebugLaunchSettings.StandardInputHandle
            {
                get { return IntPtr.Zero; }
            }

            IntPtr IDebugLaunchSettings.StandardOutputHandle
            {
                get { return IntPtr.Zero; }
            }

            object IDebugLaunchSettings.Unknown
            {
                get { return null; }
            }

            VsAppPackageLaunchInfo IDebugLaunchSettings.AppPackageLaunchInfo
            {
                // A new default instance on every read.
                get { return new VsAppPackageLaunchInfo(); }
            }

            IVsHierarchy IDebugLaunchSettings.Project
            {
                get { return null; }
            }
        }
    }
}
