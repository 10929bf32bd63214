using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class EngineSelectionDialogTests : IClassFixture<XDisplayFixture>
{
    readonly XDisplayFixture _Display;

    public EngineSelectionDialogTests(XDisplayFixture display)
    {
        _Display = display;
    }

    class ShownDialog : EngineSelectionDialog
    {
        public ShownDialog() : base("VisualGDB") { }
        public void RaiseShown() { OnShown(EventArgs.Empty); }
    }

    /// <summary>
    /// The engine choice dialog (016's EngineSelectionDialog) opens with neither engine chosen and
    /// Continue disabled; choosing either engine, the second one included, enables Continue. (The
    /// dialog is not shown on screen, where Mono's focus would check the first radio button.)
    /// </summary>
    [Fact]
    public void ContinueIsEnabledOnlyOnceAnEngineIsChosen()
    {
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the Windows Forms dialog");
        using (var dialog = new ShownDialog())
        {
            dialog.RaiseShown();
            var button = (Button)dialog.Controls.Find("button1", true).Single();
            Assert.False(button.Enabled);

            ((RadioButton)dialog.Controls.Find("rbVax", true).Single()).Checked = true;
            Assert.True(button.Enabled);
        }
    }
}
