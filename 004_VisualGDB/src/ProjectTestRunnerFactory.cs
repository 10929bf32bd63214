/*
 * Builds the greentea test runner for an mbed debug session and relays its events. Create returns
 * a factory only for a greentea test selection, grouping the requested test cases by suite and
 * making the first suite the primary executable. CaptureSnapshot validates the report channel, COM
 * port, baud rate and selection, opens a serial DeviceTerminal and builds a GreenteaTestRunner. It
 * subscribes to the runner's events, which are forwarded to the handlers registered on ItemChanged
 * and ProgressChanged. Reset cancels the runner built last, if any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.TestEngine;
using static VisualGDB.TestEngine.TestFrameworkDefinition;

class ProjectTestRunnerFactory : ISnapshotSource
{
    DebuggableTestSet m_converter;
    DebugLaunchContext m_segment;
    TestPlatform m_platform;
    GreenteaTestRunner m_executor;
    /// <summary>
    /// Holds the handlers added through ProgressChanged; they receive the process id the executor
    /// reports.
    /// </summary>
    Action<int> m_processStarted;
    EventHandler<ItemEventArgs2> m_itemChanged;

    public ProjectTestRunnerFactory(DebuggableTestSet converter, DebugLaunchContext segment, TestPlatform platform)
    {
        m_converter = converter;
        m_segment = segment;
        m_platform = platform;
    }

    public static ProjectTestRunnerFactory Create(DebugLaunchContext segment, TestPlatform platform, IEnumerable<CallFrame> requestedTestCases)
    {
        if (platform.TestSelection is VisualGDB.TestEngine.GreenteaTestSelection)
        { 
            // Cases with a null SuiteName are dropped; cases from suites A, A, B and null give two
            // groups, A with two cases and B with one, in order of first appearance.
            var testSet = new DebuggableTestSet() { m_testsets = requestedTestCases.GroupBy(x => x.SuiteName).Where(x => x.Key != null).Select(x => new DebuggableTestSet.TestSetGroup() { m_name = x.Key, m_testCases = x.ToArray() }).ToArray() };
            // The primary executable is set only when at least one named suite exists.
            if (testSet.m_testsets.Length > 0)
                segment.SetPrimaryExecutable(testSet.m_testsets[0].m_name);

            return new ProjectTestRunnerFactory(testSet, segment, platform);
        }

        // Any other selection type gets no factory.
        return null;
    }

    public void Reset()
    {
        // The test session's watchdog calls this every second, also while the debug session starts
        // between Execute and OpenStream, before CaptureSnapshot has made the executor.
        m_executor?.CancelTestExecution();
    }

    /// <summary>
    /// Handlers are kept here and receive progress from the executor built by the latest CaptureSnapshot.
    /// </summary>
    public event EventHandler<ItemEventArgs2> ItemChanged
    {
        add { m_itemChanged += value; }
        remove { m_itemChanged -= value; }
    }

    public event Action<int> ProgressChanged
    {
        add { m_processStarted += value; }
        remove { m_processStarted -= value; }
    }

    public SnapshotData CaptureSnapshot()
    {
        var greentea = (m_platform.TestReportChannel as GreenteaTestReportingChannel) ?? throw new Exception("Failed to obtain greentea test report channel");
        // A null segment leaves the extension null, so the port check below throws before
        // m_segment is dereferenced again.
        ProjectSubsystemSettingsExtensionBase extension = m_segment == null ? null : ((ProjectContext4)m_segment).Configuration.Project?.Extension;
        var serialPort = (extension as MbedProjectSubsystemSettingsExtension)?.COMPort;
        if (string.IsNullOrEmpty(serialPort))
            throw new Exception("Unspecified COM port for obtaining test results from the device. Please specify it via VisualGDB Project Properties.");

        // Missing IDE info or info that is not mbed-specific yields 0, which is rejected next.
        var baudRate = (m_segment.IdeInfo?.ProjectSpecificInfo as MbedProjectIDEInfo)?.SerialBaudRate ?? 0;
        if (baudRate == 0)
            throw new Exception("Unknown baud rate for the mbed project");

        var activeTestSet = m_converter ?? throw new Exception("Could not find the debuggable mbed test set");
        var selection = m_platform.TestSelection as VisualGDB.TestEngine.GreenteaTestSelection ?? throw new Exception("Greentea test reporting can only be used with greentea test selector");

        DeviceTerminal connection = new DeviceTerminal(serialPort, new VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings() { BaudRate = baudRate });

        MbedUnitTestSettings unittestSettings = (((ProjectContext4)m_segment).Configuration.Project as MbedProjectSubsystemSettings)?.TestSettings;
        string resetCommand = (m_segment.q as MbedSettingsBase)?.ResetCommand;
        // Each call builds a new executor and replaces the field, so Reset afterwards cancels only
        // this latest one.
        m_executor = new GreenteaTestRunner(connection, m_segment.q.Profile, m_segment, activeTestSet, selection, greentea, unittestSettings, resetCommand);

        // Routing executor events through the factory's fields lets handlers added before
        // CaptureSnapshot still receive them.
        m_executor.OnProcessStarted += Executor_OnProcessStarted;
        m_executor.TestProgress += Executor_TestProgress;
        return m_executor;
    }

    private void Executor_TestProgress(object sender, ItemEventArgs2 e)
    {
        // The executor is passed on unchanged as the sender.
        m_itemChanged?.Invoke(sender, e);
    }

    private void Executor_OnProcessStarted(int processId)
    {
        m_processStarted?.Invoke(processId);
    }
}
