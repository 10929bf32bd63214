using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using BSPEngine;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDBProjectHelpers;
using Xunit;

/// <summary>
/// The IDE debugger's part of a debug launch (016 AddIn.launchGDBPlatformsDebuggerHost): the port
/// supplier named in the launch gives the port, the engine launches the process on it, and the
/// program that the port announces is attached to the engine (made as the IDE makes it, without
/// the IDE's package, which its constructor asks for).
/// </summary>
[Collection("AppHost")]
public class DebugPortLaunchTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "portlaunch-" + Path.GetRandomFileName());
    readonly GDBDebugEngine engine = (GDBDebugEngine)FormatterServices.GetUninitializedObject(typeof(GDBDebugEngine));
    readonly IDebugPort2 port;
    readonly ProjectWizardComponent previousRunner = AppHost.ActionRunner;

    public DebugPortLaunchTests()
    {
        Directory.CreateDirectory(dir);
        var settings = new VisualGDBSettings();
        // the hint's timer is a Windows Forms one, which needs an X display under Mono
        settings.Common.Debug.ShowNoRegisterGroupsWarning = false;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
        var dispatcher = typeof(GDBDebugEngine).GetNestedType("EventDispatcher", BindingFlags.NonPublic);
        typeof(GDBDebugEngine).GetField("eventProcessor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, Activator.CreateInstance(dispatcher, engine));
        Assert.Equal(VSConstants.S_OK, new GDBPortSupplier().AddPort(new Ide(engine), out port));
    }

    public void Dispose()
    {
        AppHost.ActionRunner = previousRunner;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The engine starts GDB on the program and attaches the session; the IDE then asks for a
    /// breakpoint in the launched program, which the licence check refuses (the IDE shows the
    /// breakpoint with the refusal as its error). (Under Mono the
    /// engine's start thread ends after attaching the session: its next step asks the add-in for
    /// the IDE's debug windows, and the add-in class holds WPF fields, which Mono cannot load.)
    /// </summary>
    [Fact]
    public void LaunchThroughTheSuppliersPortEndsAtTheLicenceCheck()
    {
        File.WriteAllText(Path.Combine(dir, "prog.c"), "int main(void) { return 0; }\n");
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
        string file = Path.Combine(dir, "prog.vgdbsettings");
        new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings { LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog", WorkingDirectory = "$(ProjectDir)" } },
        }.SaveAsOrThrow(file, true);

        var ide = new Ide(engine);
        ((IConnectionPointContainer)port).FindConnectionPoint(typeof(IDebugPortEvents2).GUID, out var events);
        events.Advise(ide, out _);
        var process = Launch(new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(file) });
        Assert.Equal(VSConstants.S_OK, engine.ResumeProcess(process));
        Assert.True(ide.SessionAttached.Wait(30000), "the engine attached no session");
        try
        {
            Assert.Equal(VSConstants.S_OK, engine.CreatePendingBreakpoint(ide, out var breakpoint));
            ErrorHandler.ThrowOnFailure(((IDebugErrorBreakpoint2)breakpoint).GetBreakpointResolution(out var resolution));
            var info = new BP_ERROR_RESOLUTION_INFO[1];
            ErrorHandler.ThrowOnFailure(resolution.GetResolutionInfo(enum_BPERESI_FIELDS.BPERESI_MESSAGE, info));
            Assert.Equal("No licence is registered and no trial is active", info[0].bstrMessage);
        }
        finally
        {
            engine.SessionWrapper.Terminate(false);
            engine.SessionWrapper.Dispose();
        }
    }

    /// <summary>
    /// What each kind of project tells the engine of itself reaches it through the launch
    /// options' XML as the IDE's launch writes it.
    /// </summary>
    [Fact]
    public void LaunchOptionsOfEveryProjectKindReachTheEngine()
    {
        foreach (var info in new SpecificIDEInfoBase[] { null, new CMakeSpecificIDEInfo(), new ArduinoProjectIDEInfo(), new MbedProjectIDEInfo(), new WICEDProjectIDEInfo(), new XilinxVitisProjectIDEInfo() })
        {
            var process = Launch(new GDBSessionLaunchOptions(new IDELevelProjectInfoForDebugging { TargetPath = "/tmp/app", ProjectSpecificInfo = info }));
            var options = (GDBSessionLaunchOptions)typeof(GDBLaunchedProcess).GetField("m_Options", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(process);
            Assert.Equal(info?.GetType(), options.ProjectInfo.ProjectSpecificInfo?.GetType());
        }
    }

    /// <summary>
    /// A batch of synchronous events queued while an earlier batch waits for the IDE keeps its
    /// continuation: once the IDE has continued from every event, both continuations have run.
    /// </summary>
    [Fact]
    public void ABatchQueuedBehindAPendingOneRunsItsContinuation()
    {
        int ran = 0;
        engine.EnqueueEvent(e => ran |= 1, new ImmediateProgramCreateEvent(null));
        engine.EnqueueEvent(e => ran |= 2, new ImmediateProgramCreateEvent(null));
        engine.ContinueFromSynchronousEvent(null);
        engine.ContinueFromSynchronousEvent(null);
        Assert.Equal(3, ran);
    }

    IDebugProcess2 Launch(GDBSessionLaunchOptions options)
    {
        string xml = XmlTools.SaveObjectToString(options, AppHost.TestContainerSerializer);
        Assert.Equal(VSConstants.S_OK, engine.LaunchSuspended(null, port, "VisualGDBUnused.exe", null, ".", null, xml, 0, 0, 0, 0, null, out var process));
        return process;
    }

    /// <summary>
    /// The IDE's debugger: asks for the port "$default", attaches the engine to a program that the
    /// port announces, and asks for a breakpoint at main.
    /// </summary>
    class Ide : IDebugPortRequest2, IDebugPortEvents2, IDebugEventCallback2, IDebugBreakpointRequest2
    {
        readonly GDBDebugEngine engine;
        public readonly ManualResetEventSlim SessionAttached = new ManualResetEventSlim();

        public Ide(GDBDebugEngine engine) => this.engine = engine;

        public int GetPortName(out string pbstrPortName)
        {
            pbstrPortName = "$default";
            return VSConstants.S_OK;
        }

        public int Event(IDebugCoreServer2 pServer, IDebugPort2 pPort, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugEvent2 pEvent, ref Guid riidEvent)
        {
            if (pEvent is IDebugProgramCreateEvent2)
                engine.Attach(new[] { pProgram }, new[] { (IDebugProgramNode2)pProgram }, 1, this, enum_ATTACH_REASON.ATTACH_REASON_LAUNCH);
            return VSConstants.S_OK;
        }

        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            // the session's first thread is announced once the engine has attached the session
            if (pEvent is IDebugThreadCreateEvent2)
                SessionAttached.Set();
            return VSConstants.S_OK;
        }

        public int GetLocationType(enum_BP_LOCATION_TYPE[] pBPLocationType)
        {
            pBPLocationType[0] = enum_BP_LOCATION_TYPE.BPLT_CODE_STRING;
            return VSConstants.S_OK;
        }

        public int GetRequestInfo(enum_BPREQI_FIELDS dwFields, BP_REQUEST_INFO[] pBPRequestInfo)
        {
            pBPRequestInfo[0].bpLocation.bpLocationType = (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_STRING;
            pBPRequestInfo[0].bpLocation.unionmember2 = Marshal.StringToBSTR("main");
            return VSConstants.S_OK;
        }
    }
}
