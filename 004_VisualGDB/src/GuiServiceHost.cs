using System;
using System.ServiceProcess;
using System.Windows.Forms;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Legacy;
using Dravidor;
using VisualGDB;
using VisualGDBExpressions;

/// <summary>
/// Installs itself as the process-wide action runner on construction and restores the previous one
/// on disposal.
/// </summary>
public partial class GuiServiceHost : ProjectWizardComponent, System.IDisposable
{
    private readonly ConnectionPool m_cache = new ConnectionPool(SshSettingsStore.Default);
    protected readonly System.Windows.Threading.Dispatcher dispatcher;
    private ProjectWizardComponent m_LocalBundle;
    private readonly IHostEnvironment m_HostEnvironment;
    private readonly UiDispatcher m_Invoker = new PortableCrossThreadInvoker() { UIInvokeCallback = Diagnostics2.InvokeOnDefaultGUIThread };
    private readonly ServiceRegistry m_Registry = new ServiceRegistry();
    private readonly VisualGDBSettings m_Settings = new VisualGDBSettings(true);

    public GuiServiceHost()
    {
        // Captures the dispatcher of the constructing thread, so the host should be created on the
        // GUI thread.
        dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // The previous runner is kept so Dispose can put it back, allowing hosts to nest.
        m_LocalBundle = AppHost.ActionRunner;
        m_HostEnvironment = new DefaultHostEnvironment();
        // From here on, AppHost.ActionRunner refers to this instance until Dispose.
        AppHost.ActionRunner = this;
    }
    public bool SupportsCancel
    {
        get { return false; }
    }
    public int RetryCount
    {
        get { return 0; }
    }
    public bool IsInteractive
    {
        get { return true; }
    }
    public bool CanDownloadToolchains
    {
        get { return true; }
    }
    public bool HasPendingActions
    {
        get { return false; }
    }
    public int IdeVersion
    {
        get { return 0; }
    }
    public ConnectionPool Connections
    {
        get { return m_cache; }
    }
    RemoteHostServices m_remote;
    public RemoteHostServices Remote
    {
        get { return m_remote ?? (m_remote = new RemoteHostServices(m_cache)); }
    }
    SettingsStores m_stores;
    public SettingsStores Stores
    {
        get { return m_stores ?? (m_stores = new SettingsStores(m_cache.SshSettingsStore)); }
    }
    public UiDispatcher UiDispatcher
    {
        get { return m_Invoker; }
    }
    public SettingsFileFilter ActiveSession
    {
        get
        {
            return null;
        }
    }
    /// <summary>
    /// The GUI host outside the IDE has no live-watch engine.
    /// </summary>
    public ILiveWatchHost LiveWatch => null;

    public EmbeddedDebugExtensions Current { get; } = new EmbeddedDebugExtensions();

    /// <summary>
    /// The GUI host outside the IDE has no report viewer.
    /// </summary>
    public IProjectReportViewer ReportViewer => null;

    /// <summary>
    /// The GUI host outside the IDE adds no GDB commands.
    /// </summary>
    public IGdbCommandExtensions Instance => null;

    public SettingsFileFilter CreateSession()
    {
        return null;
    }

    public VisualGDBSettings Settings
    {
        get { return m_Settings; }
    }

    /// <summary>
    /// The GUI host keeps no team settings engine of its own; it hands on the one of the host
    /// that it replaced.
    /// </summary>
    public VisualGDB.Backend.TeamSettings.TeamSettingsEngine TeamSettings => m_LocalBundle?.TeamSettings;

    public IProjectProvider ProjectProvider
    {
        get
        {
            return null;
        }
    }

    public IToolchainProvider ToolchainProvider
    {
        get
        {
            return null;
        }
    }

    public bool IsDebugging
    {
        get
        {
            return false;
        }
    }

    public UiDispatcher Invoker
    {
        get { return m_Invoker; }
    }

    public event ValueHandler<string> Logged;

    public _ResultType RunItemized<_ResultType>(ItemizedAction<_ResultType> action, string friendlyActionName, ErrorHandler preparator, params string[] topCategoryNames)
    {
        // The header line goes to Logged subscribers before the action starts, marking where its
        // output begins.
        Log("--- " + friendlyActionName + " ---");
        return VisualGDB.Common_GUI.WPF.ItemizedProgressWindow.RunAction(action, friendlyActionName, friendlyActionName, preparator, 0, topCategoryNames);
    }

    public virtual void WriteLine(string text)
    {
    }
    public void Log(string msg)
    {
        // With no subscribers the message is dropped.
        Logged?.Invoke(msg);
    }
    public virtual void OnStepStarted(ActionStep step, string description, bool option)
    {
    }
    public virtual void Dispose()
    {
        // Restores the previous runner only if no other host replaced this one meanwhile;
        // otherwise the newer registration is left in place.
        if (AppHost.ActionRunner == this)
            AppHost.ActionRunner = m_LocalBundle;

        Connections.Dispose();
    }
    public void LogError(System.Exception ex, string diagnosticMessage)
    {
        // Only the exception message is logged; the stack trace and inner exceptions are dropped.
        Log(diagnosticMessage + ": " + ex.Message);
    }

    public TargetInfo ResolveTarget(BuildLogContext context)
    {
        return null;
    }

    public string GetLastPath()
    {
        return AppHost.LastPath;
    }

    public ServiceRegistry Registry
    {
        get { return m_Registry; }
    }

    public IHostEnvironment HostEnvironment
    {
        get { return m_HostEnvironment; }
    }
}
