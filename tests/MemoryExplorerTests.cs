using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using VisualGDB;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using VisualGDB.Interfaces.Plugins;
using Xunit;

/// <summary>
/// The Embedded Memory Explorer window's controller: it follows the startup project, finds its
/// program as the IDE's project has it ($(TargetPath) of the active configuration) and shows the
/// program's memory use, read again once the program was built.
/// </summary>
[Collection("AppHost")]
public class MemoryExplorerTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "memexplorer-" + Path.GetRandomFileName());
	readonly ProjectWizardComponent previousRunner = AppHost.ActionRunner;

	public MemoryExplorerTests() => Directory.CreateDirectory(dir);

	public void Dispose()
	{
		AppHost.ActionRunner = previousRunner;
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// An object of the interface whose every call is answered by the handler (by method name).
	/// </summary>
	internal class Answering<T> : RealProxy
	{
		readonly Func<string, object[], object> _Handler;

		public Answering(Func<string, object[], object> handler) : base(typeof(T)) => _Handler = handler;

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			object result = _Handler(call.MethodName, call.Args);
			var type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
			if (result == null && type.IsValueType && type != typeof(void))
				result = Activator.CreateInstance(type);
			return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
		}

		public static T Make(Func<string, object[], object> handler) => (T)new Answering<T>(handler).GetTransparentProxy();
	}

	[Fact]
	public void ShowsTheMemoryUseOfTheStartupProjectsProgramOnceItIsBuilt()
	{
		string projectFile = Path.Combine(dir, "prog.vcxproj"), target = Path.Combine(dir, "prog");
		var configuration = Answering<IVCConfiguration>.Make((name, args) => name == "ExpandMacros" && (string)args[0] == "$(TargetPath)" ? target : null);
		var project = Answering<IProjectInfo>.Make((name, args) => name == "GetConfiguration" ? Answering<ConfigurationBase>.Make((n, a) => n == "get_Configuration" ? configuration : null) : null);
		var solution = Answering<ISolutionManager>.Make((name, args) => name == "FindAssociatedVisualGDBProject" && (string)args[0] == projectFile ? project : null);
		AppHost.ActionRunner = Answering<ProjectWizardComponent>.Make((name, args) => name == "get_SolutionManager" ? solution : null);

		var controller = new MemoryExplorerController();
		int changes = 0;
		controller.ReportChanged += (s, e) => changes++;
		controller.SetMonitoredProject(new VisualGDBProjectSettings2(), projectFile);
		Assert.Null(controller.Report);
		Assert.Contains("has not been built", controller.Status);

		File.WriteAllText(Path.Combine(dir, "prog.c"), "int counter = 5;\nchar buffer[1000];\nint main(void) { buffer[0] = 1; return counter; }\nvoid _start(void) { main(); for (;;) ; }\n");
		var gcc = Process.Start(new ProcessStartInfo("gcc", "-O0 -nostdlib -static -fno-pie -no-pie -Wl,--build-id=none -Wl,-Ttext=0x08000000 -Wl,-Tdata=0x20000000 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
		gcc.WaitForExit();
		Assert.Equal(0, gcc.ExitCode);

		controller.Refresh(false);
		Assert.Equal(target, controller.TargetPath);
		var sections = controller.Report.Memories.SelectMany(m => m.Sections).ToList();
		Assert.Contains(sections, s => s.Name == ".text" && s.Address == 0x08000000);
		Assert.Contains(sections, s => s.Name == ".bss" && s.Size >= 1000);

		int before = changes;
		controller.Refresh(false);
		Assert.Equal(before, changes);
	}

	/// <summary>
	/// Tracing stopped for want of relocation records: the fix asks the linker for them in the
	/// configuration whose settings file it was (named by the project's default pattern), and in no
	/// other; a settings file of no open project is not fixed.
	/// </summary>
	[Fact]
	public void RelocationRecordsAreEnabledInTheConfigurationOfTheSettingsFile()
	{
		string projectFile = Path.Combine(dir, "prog.vcxproj");
		File.WriteAllText(projectFile, "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup /></Project>");
		var set = new System.Collections.Generic.List<string>();
		IVCConfiguration Configuration(string name) => Answering<IVCConfiguration>.Make((n, a) =>
		{
			if (n == "get_NameIncludingPlatform")
				return name;
			if (n == "SetCustomPropertyValue")
				set.Add(name + ": " + a[0] + "." + a[1] + "=" + a[2]);
			return null;
		});
		var vcProject = Answering<IVCProject>.Make((n, a) => n == "get_Configurations" ? new[] { Configuration("Debug|VisualGDB"), Configuration("Release|VisualGDB") } : null);
		var session = Answering<SettingsFileFilter>.Make((n, a) => n == "FindProject" && (string)a[0] != "none.vgdbsettings" ? new BuildTarget3(projectFile, vcProject) : null);
		AppHost.ActionRunner = Answering<ProjectWizardComponent>.Make((n, a) => n == "get_ActiveSession" ? session : null);

		Assert.True(MemoryExplorerController.FixRelocationRecords(Path.Combine(dir, "prog-Release.vgdbsettings"), null, null));
		Assert.Equal(new[] { "Release|VisualGDB: Ld.EmitRelocations=true" }, set);
		Assert.False(MemoryExplorerController.FixRelocationRecords("none.vgdbsettings", null, null));
	}
}
