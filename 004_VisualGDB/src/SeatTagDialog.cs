using System.Windows.Forms;

/// <summary>
/// Asks for the seat tag that the activation server requires (e$SeatTagRequired): shows the
/// server's message and a text box with the previous tag or the machine name.
/// </summary>
class SeatTagDialog : Form
{
    readonly TextBox _Tag = new TextBox { Dock = DockStyle.Top };

    public SeatTagDialog(string message, string defaultTag)
    {
        Text = "Seat Tag";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        Width = 420;
        Height = 170;
        Padding = new Padding(8);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        _Tag.Text = defaultTag;
        Controls.Add(_Tag);
        Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 48 });
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// The tag entered.
    /// </summary>
    public string e => _Tag.Text.Trim();

    public DialogResult o() => ShowDialog();
}
