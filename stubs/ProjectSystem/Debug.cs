// Stand-in for the debug launch part of the IDE's common project system (namespaces
// Microsoft.VisualStudio.ProjectSystem.Debug and .VS.Debug): the base of the core's debug launch
// provider and the launch settings it hands to the IDE. Only the members the core uses.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
	[Flags]
	public enum DebugLaunchOptions
	{
		None = 0,
		NoDebug = 1,
		NoIsolatedStorage = 2,
		StopDebuggingOnEnd = 4,
		WaitForAttachComplete = 8,
		RedirectStdout = 16,
		RedirectStderr = 32,
		DetachOnStop = 128,
		MergeEnvironment = 256,
		Profiling = 512,
	}

	/// <summary>
	/// Exports a debug launch provider under the debugger name that a project's debugger selection
	/// names.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	[MetadataAttribute]
	public sealed class ExportDebuggerAttribute : ExportAttribute
	{
		public ExportDebuggerAttribute(string ruleName)
			: base(typeof(VS.Debug.IDebugLaunchProvider))
		{
			RuleName = ruleName;
		}

		public string RuleName { get; }
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
	using Microsoft.VisualStudio.ProjectSystem.Debug;

	public enum DebugLaunchOperation
	{
		CreateProcess = 0,
		AlreadyRunning = 1,
		Custom = 2,
	}

	public interface IDebugLaunchSettings
	{
		IList<Guid> AdditionalDebugEngines { get; }
		VsAppPackageLaunchInfo AppPackageLaunchInfo { get; }
		string Arguments { get; }
		string CurrentDirectory { get; }
		IDictionary<string, string> Environment { get; }
		string Executable { get; }
		Guid LaunchDebugEngineGuid { get; }
		DebugLaunchOperation LaunchOperation { get; }
		DebugLaunchOptions LaunchOptions { get; }
		string Options { get; }
		string PortName { get; }
		Guid PortSupplierGuid { get; }
		int ProcessId { get; }
		Guid ProcessLanguageGuid { get; }
		IVsHierarchy Project { get; }
		string RemoteMachine { get; }
		bool SendToOutputWindow { get; }
		IntPtr StandardErrorHandle { get; }
		IntPtr StandardInputHandle { get; }
		IntPtr StandardOutputHandle { get; }
		object Unknown { get; }
	}

	public interface IDebugLaunchProvider
	{
		Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);
		Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
	}

	/// <summary>
	/// Base of a debug launch provider: keeps the configured project it was created for.
	/// </summary>
	public abstract class DebugLaunchProviderBase : IDebugLaunchProvider
	{
		protected DebugLaunchProviderBase(ConfiguredProject configuredProject)
		{
			ConfiguredProject = configuredProject ?? throw new ArgumentNullException(nameof(configuredProject));
		}

		protected ConfiguredProject ConfiguredProject { get; }

		public abstract Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);

		public abstract Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
	}
}
