/*
 * Saves and restores a WPF window's size, position and maximized state between sessions. Entries
 * in the shared preferences store are keyed by the window's runtime type name. The constructor
 * hooks two events. On Closing, the window's rectangle, maximized state and current screen layout
 * are written to the store and saved. On SourceInitialized, the store is reloaded and the saved
 * placement is reapplied only when the saved screen layout passes the screen check and the
 * rectangle fits on a screen; otherwise the window is sized to a fraction of its screen and
 * centered.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.Tools;
using MeldeTia.Tools;
using System.Windows.Controls;

internal class WindowLocationManager
{

    /// <summary>
    /// Gets the bounds of the screen that shows the given window
    /// </summary>
    /// <param name="handle">A handle to a VisualGDB Window</param>
    /// <returns>The bounds of the window's screen, or of the primary screen if it cannot be determined</returns>
    public static Rectangle GetScreenBounds(IntPtr handle)
    {
        // With fewer than two screens the handle is ignored, since the primary screen is the only
        // answer.
        if (Screen.AllScreens.Length < 2)
            return Screen.PrimaryScreen.Bounds;
        else
        {
            if (handle == IntPtr.Zero)
                return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var Screen = System.Windows.Forms.Screen.FromHandle(handle);
            if (Screen != null)
                return Screen.Bounds;
            else
                return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        }
    }

    /// <summary>
    /// Only the simple type name is used, so every instance of the same window class reads and
    /// overwrites one shared entry.
    /// </summary>
    private string WindowID => mWindow.GetType().Name;

    public class WindowSizeLimits
    {
        /// <summary>
        /// Ratios are fractions of the screen's width or height; the default keeps each dimension
        /// between 70% and 90% of the screen.
        /// </summary>
        public readonly double MinWidthRatio, MaxWidthRatio;
        public readonly double MinHeightRatio, MaxHeightRatio;

        public WindowSizeLimits(double minWidthRatio, double maxWidthRatio, double minHeightRatio, double maxHeightRatio)
        {
            MinWidthRatio = minWidthRatio;
            MaxWidthRatio = maxWidthRatio;
            MinHeightRatio = minHeightRatio;
            MaxHeightRatio = maxHeightRatio;
        }
        static public WindowSizeLimits DefaultSizeLimits = new WindowSizeLimits(0.7, 0.9, 0.7, 0.9);
    }

    private readonly Window mWindow;
    private readonly WindowSizeLimits mSizeRange;
    private readonly BasicWindowSettings mSettings;

    public WindowLocationManager(Window topWindow, WindowSizeLimits sizeRange, BasicWindowSettings settings)
    {
        mWindow = topWindow;
        mSizeRange = sizeRange;
        mSettings = settings;

        topWindow.SourceInitialized += TopWindow_SourceInitialized;
        topWindow.Closing += TopWindow_Closing;
    }

    bool IsFlagSet(BasicWindowSettings settingsToCheck)
    {
        // True when any bit of the given flags is set in this window's settings.
        return (mSettings & settingsToCheck) != BasicWindowSettings.None;
    }
    private void TopWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any failure is swallowed so that saving preferences can never stop the window from
        // closing.
        try
        {
            //Update the appropriate entry
            var prefs = CommonGUIPreferences.Instance.LastKnownWindowRectangles.FirstOrDefault(window => IsIDMatch(window));
            if (prefs == null)
            {
                prefs = new CommonGUIPreferences.RememberedWindowRectangle { WindowID = WindowID };
                CommonGUIPreferences.Instance.LastKnownWindowRectangles.Add(prefs);
            }
            prefs.Rectangle = new Rectangle((int)mWindow.Left, (int)mWindow.Top, (int)mWindow.Width, (int)mWindow.Height);
            prefs.IsMaximized = mWindow.WindowState == WindowState.Maximized;
            // The screen layout is stored so that a later restore can tell whether the monitors
            // have changed.
            prefs.AllScreens = Screen.AllScreens.ArraySelect(scr => new CommonGUIPreferences.ScreenSummary(scr));
            CommonGUIPreferences.Instance.TrySave();
        }
        catch
        {
        }
    }


    static public int ClampDimension(double input, double max, double minRatio, double maxRatio)
    {
        // Example: max 1080 with ratios 0.7/0.9 gives limits 756 and 972, so input 500 becomes
        // 756, 1200 becomes 972 and 800 stays 800.
        if (input < (int)(max * minRatio))
            return (int)(max * minRatio);
        if (input > (int)(max * maxRatio))
            return (int)(max * maxRatio);

        return (int)input;
    }

    /// <summary>
    /// The window handle exists at this point, so the screen and DPI can be read while size and
    /// startup location can still be changed.
    /// </summary>
    private void TopWindow_SourceInitialized(object sender, EventArgs e)
    {

        var helper = new WindowInteropHelper(mWindow);
        var source = HwndSource.FromHwnd(helper.Handle);

        try
        {
            CommonGUIPreferences.Refresh();
            var prefsRectangle = CommonGUIPreferences.Instance.LastKnownWindowRectangles?.FirstOrDefault(w => IsIDMatch(w));
            bool positionWasRestored = false;
            if (prefsRectangle != null && prefsRectangle.Rectangle != Rectangle.Empty)
            {
                // Saved placement is used only if the stored screen list passes this check against
                // the current screens; otherwise the fallback sizing below runs.
                if (ArrayComparer.ContainsAllScreens(prefsRectangle.AllScreens, Screen.AllScreens.Select(x => new CommonGUIPreferences.ScreenSummary(x)), null))
                {
                    // A maximized restore sets only the state; the saved rectangle is not applied.
                    if (prefsRectangle.IsMaximized)
                    {
                        mWindow.WindowState = WindowState.Maximized;
                        positionWasRestored = true;
                    }
                    else if (IsOnScreen(prefsRectangle.Rectangle))
                    {
                        mWindow.Left = prefsRectangle.Rectangle.Left;
                        mWindow.Width = prefsRectangle.Rectangle.Width;

                        mWindow.Top = prefsRectangle.Rectangle.Top;
                        // With DontRestoreHeight the window keeps its own height, both here and in
                        // the fallback path.
                        if (!IsFlagSet(BasicWindowSettings.DontRestoreHeight))
                            mWindow.Height = prefsRectangle.Rectangle.Height;
                        mWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        positionWasRestored = true;
                    }
                }
            }

            if (!positionWasRestored)
            {
                // The bounds are in device pixels, and M11 is the DPI scale. Example: a 1920-wide
                // screen at scale 1.5 with Width 1000 clamps to 1344, which becomes 896 units.
                var currentScreen = GetScreenBounds(source.Handle);

                double scale = 1;

                if (source != null)
                    scale = source.CompositionTarget.TransformToDevice.M11;

                // Without size limits the window keeps its size and is only centered.
                if (mSizeRange != null)
                {
                    if (!IsFlagSet(BasicWindowSettings.DontRestoreHeight))
                        mWindow.Height = ClampDimension(mWindow.Height, currentScreen.Height, mSizeRange.MinHeightRatio, mSizeRange.MaxHeightRatio) / scale;
                    mWindow.Width = ClampDimension(mWindow.Width, currentScreen.Width, mSizeRange.MinWidthRatio, mSizeRange.MaxWidthRatio) / scale;
                }

                mWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to apply saved window location");
        }
    }

    static private bool IsOnScreen(Rectangle r)
    {
        // FromRectangle picks the screen overlapping the rectangle most; the whole rectangle must
        // then fit inside that screen's bounds.
        var scr = Screen.FromRectangle(r);
        if (scr == null)
            return false;

        var rect = scr.Bounds;
        var height = SystemInformation.CaptionHeight;
        // Each edge is pushed out by half the caption height (e.g. 11 pixels for a 23-pixel
        // caption), so a window that overhangs slightly still counts as on screen.
        rect.Inflate(height / 2, height / 2);
        return rect.Contains(r);
    }

    private bool IsIDMatch(CommonGUIPreferences.RememberedWindowRectangle rect)
    {
        return rect.WindowID == WindowID;
    }
}
