using System.Windows.Forms;

/// <summary>
/// Helpers for the WinForms pages.
/// </summary>
internal static class ControlHelpers
{
    /// <summary>
    /// Puts the product's name in place of the "{ProductName}" placeholder of the controls' texts.
    /// </summary>
    public static void x(Control[] controls)
    {
        foreach (Control control in controls)
            control.Text = control.Text.Replace("{ProductName}", VisualGDBVersion.Constants.ProductName);
    }
}
