using System.Windows.Forms;

/// <summary>
/// Asks for what signing a release APK with the project's keystore needs: the key's alias, the
/// keystore's password and the key's password. Nothing is kept after the build.
/// </summary>
internal class KeystorePasswordForm : Form
{
	readonly TextBox _Alias = new TextBox { Dock = DockStyle.Fill };
	readonly TextBox _StorePassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
	readonly TextBox _KeyPassword = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

	public KeystorePasswordForm()
	{
		Text = "Sign the app";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(400, 140);

		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(8) };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		AddRow(layout, "Key alias:", _Alias);
		AddRow(layout, "Keystore password:", _StorePassword);
		AddRow(layout, "Key password:", _KeyPassword);

		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		layout.Controls.Add(buttons, 0, 3);
		layout.SetColumnSpan(buttons, 2);
		Controls.Add(layout);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	static void AddRow(TableLayoutPanel layout, string label, TextBox box)
	{
		layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		layout.Controls.Add(box);
	}

	public string KeyAlias => _Alias.Text;
	public string StorePassword => _StorePassword.Text;
	public string KeyPassword => _KeyPassword.Text;

	/// <summary>
	/// Shows the form on the GUI thread (the build asks from its own thread).
	/// </summary>
	public DialogResult ShowModal() => AppHost.Invoke(() => ShowDialog());
}
