/*
 * Every 100 ms on the UI thread, sets the IDE main window title to a fixed test-host string. While
 * the debugger is in design mode and the active instance is initialized, it also hides the GDB
 * session tool window. For major version 10 and above, the title is set through non-public
 * reflected members; for older versions, it is set with SetWindowText on the window handle. Every
 * error is swallowed, so the next tick simply tries again.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VisualGDB.VSPackage;
using VisualGDB.Common_GUI.WPF;

class WindowTitleUpdater : IDisposable
{
    Timer timer;
    readonly VisualGDBPackageCommon Package;

    [DllImport("user32.dll")]
    static extern int SetWindowText(IntPtr hWnd, string text);

    public WindowTitleUpdater(VisualGDBPackageCommon package)
    {
        Package = package;
        timer = new Timer();
        timer.Interval = 100;
        timer.Tick += WindowTitleUpdater_Tick;
        timer.Enabled = true;
    }

    public void Dispose()
    {
        // A second call finds the timer null and does nothing.
        if (timer != null)
        {
            timer.Dispose();
            timer = null;
        }
    }

    void WindowTitleUpdater_Tick(object sender, EventArgs e)
    {
        // Failures such as a missing reflected member or an unparsable version are ignored here.
        try
        {
            DTE dte = Package.DTE;
            if (dte == null)
                return;

            Window mainWindow = dte.MainWindow;

            string verStr = dte.Version;
            // Keeps only the major part, so "10.0" becomes "10".
            int period = verStr.IndexOf('.');
            if (period != -1)
                verStr = verStr.Substring(0, period);

            if (int.Parse(verStr) >= 10)
            {
                // Reaches the title through the non-public _impl field and its Window property.
                object impl = mainWindow.GetType().GetField("_impl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(mainWindow);
                object window = impl.GetType().GetProperty("Window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(impl, null);
                window.GetType().GetProperty("Title").SetValue(window, "Microsoft Visual Studio - Dravidor Test Host", null);
            }
            else
            {
                SetWindowText((IntPtr)mainWindow.HWnd, "Microsoft Visual Studio - Dravidor Test Host");
            }

            if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
            {
                var activeVisualGDBInstance = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
                if (activeVisualGDBInstance != null && activeVisualGDBInstance.Initialized)
                {
                    // Looks up the tool window by the braced GUID of the GDBSessionToolWindow
                    // type.
                    Window terminalWindow = dte.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID.ToString() + "}");
                    if (terminalWindow != null && terminalWindow.Visible)
                        terminalWindow.Visible = false;
                }
            }
        }
        catch { }
    }
}
