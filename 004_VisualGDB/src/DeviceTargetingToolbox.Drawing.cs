/*
 * Manages one parameter-info tip window at a time. Show builds a native window when no owner
 * control is given, or a WPF window parented to the owner, then fills and displays it. Refresh,
 * SetProgress and Hide then act on that stored window.
 */
using System.Windows.Forms;
using Dravidor;
using Dravidor.GUI.Portable;
using VisualGDB;
using VisualGDBExtensibility;

public class LoadingOverlayManager
{
    IWindowMessageHost m_Host;
    TipWindow m_TipWindow;
    bool m_PreferAbove;

    public LoadingOverlayManager(IWindowMessageHost host)
    {
        m_Host = host;
    }

    public void Show(ParameterInfoArray infoArray, int selectedParameter, string tag, Control owner)
    {
        // Hiding first cleans up any previous window, so only one tip exists at a time.
        Hide();

        TipWindow wnd;
        if (owner == null)
            wnd = new TipWindowNative();
        else
        {
            var w = new TipWindowWPF();
            wnd = w;
            w.Visible = false;
            w.Parent = owner;
        }

        if (tag == null)
            wnd.ShowSingleLineTip = false;
        else
        {
            wnd.ShowSingleLineTip = true;
            wnd.TipLine = tag;
        }

        wnd.SetArray(infoArray);
        wnd.SetCurrentParameter(selectedParameter);

        m_TipWindow = wnd;
        // Stored so that Refresh repositions the window with the same above-or-below preference
        // used when it was first displayed.
        m_PreferAbove = infoArray.PreferAbove;
        wnd.Display(m_Host, m_PreferAbove);
    }

    public void Refresh()
    {
        if (IsVisible)
            m_TipWindow.UpdatePosition(m_Host, m_PreferAbove);
    }

    public void Hide()
    {
        if (m_TipWindow != null)
        {
            m_TipWindow.Cleanup();
            m_TipWindow = null;
        }
    }

    public bool IsVisible
    {
        get { return m_TipWindow != null && m_TipWindow.Visible; }
    }

    public void SetProgress(int newIndex)
    {
        if (m_TipWindow != null)
            m_TipWindow.SetCurrentParameter(newIndex);
    }
}
