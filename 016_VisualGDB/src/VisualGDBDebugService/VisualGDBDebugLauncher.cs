/*
 * Debug launch provider registered for the VisualGDB debugger. It accepts every launch request and
 * returns a single custom launch. The engine, port supplier and option text for that launch come
 * from AddIn.GetLaunchOptionsXml for the project's path and platform.
 */
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace VisualGDBDebugService
{
	[ExportDebugger("VisualGDBDebugger")]
	public class VisualGDBDebugLauncher : DebugLaunchProviderBase
	{
		[ImportingConstructor]
		public VisualGDBDebugLauncher(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : base(configuredProject)
		{
		}

		public override async Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
		{
			return true;
		}

		public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
		{
			var fullPath = ConfiguredProject.UnconfiguredProject.FullPath;
			// The platform is read through dynamic from the configuration's dimensions, so a
			// missing member or Platform key fails only when this runs.
			string platform = ((dynamic)ConfiguredProject).ProjectConfiguration.Dimensions["Platform"];

			var engineOptions = AddIn.GetLaunchOptionsXml(fullPath, platform, out Guid debugEngineGuid, out Guid portSupplierGuid);

			IDebugLaunchSettings info = new DebugLaunchSettings(debugEngineGuid, portSupplierGuid, engineOptions, launchOptions);
			return new[] { info };
		}

		/// <summary>
		/// Carries only the engine GUID, port supplier GUID, options text and launch options; every
		/// other member returns a fixed empty, zero, null or placeholder value.
		/// </summary>
		class DebugLaunchSettings : IDebugLaunchSettings
		{
			Guid debugEngineGuid;
			String engineOptions;
			Guid portSupplierGuid;
			Microsoft.VisualStudio.ProjectSystem.Debug.DebugLaunchOptions _LaunchOptions;

			public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, String engineOptions, Microsoft.VisualStudio.ProjectSystem.Debug.DebugLaunchOptions launchOptions)
			{
				this.debugEngineGuid = debugEngineGuid;
				this.portSupplierGuid = portSupplierGuid;
				this.engineOptions = engineOptions;
				this._LaunchOptions = launchOptions;
			}
			public IList<Guid> AdditionalDebugEngines => null;

			public string Arguments => "";
			public string CurrentDirectory => "";
			public IDictionary<string, string> Environment => null;
			public string Executable => "unused.exe";

			public Guid LaunchDebugEngineGuid => debugEngineGuid;

			/// <summary>
			/// Custom makes the launch go through LaunchDebugEngineGuid with Options as its input.
			/// </summary>
			public DebugLaunchOperation LaunchOperation => DebugLaunchOperation.Custom;
			public DebugLaunchOptions LaunchOptions => _LaunchOptions;
			public string Options => engineOptions;
			public string PortName => "$default";

			public Guid PortSupplierGuid => portSupplierGuid;

			public int ProcessId => 0;
			public Guid ProcessLanguageGuid => Guid.Empty;
			public string RemoteMachine => null;
			public bool SendToOutputWindow => false;
			public IntPtr StandardErrorHandle => IntPtr.Zero;
			public IntPtr StandardInputHandle => IntPtr.Zero;
			public IntPtr StandardOutputHandle => IntPtr.Zero;
			public object Unknown => null;

			public VsAppPackageLaunchInfo AppPackageLaunchInfo => default(VsAppPackageLaunchInfo);

			public IVsHierarchy Project => null;
		}
	}
}
