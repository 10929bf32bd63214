using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VisualGDB.Wizard
{
	/// <summary>
	/// The classic (Windows Forms) wizard dialog: a header with the icon and the page title, the
	/// current page, and Back/Next/Finish/Cancel. PageSwitching is raised before each switch so
	/// the page visibility can follow the choices made so far; pages that are not Visible are
	/// skipped. BeforeFinish runs once the last page is exported; an exception it throws is shown
	/// and keeps the wizard open, as does setting Cancel.
	/// </summary>
	public class ConfigurationWizardForm : Form
	{
		readonly IWizardPage[] _Pages;
		int _Current = -1;

		readonly Panel _Header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
		readonly PictureBox _HeaderIcon = new PictureBox { Left = 8, Top = 8, Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom };
		readonly Label _PageTitle = new Label { Left = 64, Top = 8, Height = 48, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
		readonly Panel _PageHost = new Panel { Dock = DockStyle.Fill };
		readonly FlowLayoutPanel _Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
		readonly Button _Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		readonly Button _Finish = new Button { Text = "Finish" };
		readonly Button _Next = new Button { Text = "Next >" };
		readonly Button _Back = new Button { Text = "< Back" };
		readonly Button _Help = new Button { Text = "Help" };

		public ConfigurationWizardForm(string title, IWizardPage[] pages)
		{
			Text = title;
			_Pages = pages;
		}

		public Image HeaderIcon
		{
			get => _HeaderIcon.Image;
			set => _HeaderIcon.Image = value;
		}

		/// <summary>
		/// Shows the help for the current page (given its title); no Help button without it.
		/// </summary>
		public Action<string> HelpHandler { get; set; }

		public event CancelEventHandler BeforeFinish;
		public event EventHandler PageSwitching;

		public IWizardPage CurrentPage => _Current < 0 ? null : _Pages[_Current];

		/// <summary>
		/// Lays the dialog out and enters the first visible page.
		/// </summary>
		public void Initialize()
		{
			Width = 870;
			Height = 700;
			StartPosition = FormStartPosition.CenterParent;
			CancelButton = _Cancel;

			_PageTitle.Width = _Header.Width - 72;
			_PageTitle.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
			_Header.Controls.Add(_HeaderIcon);
			_Header.Controls.Add(_PageTitle);

			_Buttons.Controls.Add(_Cancel);
			_Buttons.Controls.Add(_Finish);
			_Buttons.Controls.Add(_Next);
			_Buttons.Controls.Add(_Back);
			if (HelpHandler != null)
			{
				_Buttons.Controls.Add(_Help);
				_Help.Click += (s, e) => HelpHandler(CurrentPage?.Title);
			}

			_Back.Click += (s, e) => GoBack();
			_Next.Click += (s, e) => GoNext();
			_Finish.Click += (s, e) => Finish();

			Controls.Add(_PageHost);
			Controls.Add(_Header);
			Controls.Add(_Buttons);

			PageSwitching?.Invoke(this, EventArgs.Empty);
			int first = FindVisible(0, 1);
			if (first != -1)
				Enter(first, true);
		}

		int FindVisible(int start, int step)
		{
			for (int i = start; i >= 0 && i < _Pages.Length; i += step)
				if (_Pages[i].Visible)
					return i;
			return -1;
		}

		void Enter(int index, bool forward)
		{
			var page = _Pages[index];
			if (forward)
				page.OnLoadData();

			_Current = index;
			_PageHost.Controls.Clear();
			page.PageControl.Dock = DockStyle.Fill;
			_PageHost.Controls.Add(page.PageControl);
			_PageTitle.Text = page.Title;
			UpdateButtons();
		}

		void UpdateButtons()
		{
			bool last = FindVisible(_Current + 1, 1) == -1;
			_Back.Enabled = FindVisible(_Current - 1, -1) != -1;
			_Next.Enabled = !last;
			_Finish.Enabled = last;
		}

		bool LeaveCurrentPage()
		{
			var page = CurrentPage;
			if (page == null)
				return true;
			var error = page.ValidationError;
			if (error != null)
			{
				MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			page.OnExportData();
			return true;
		}

		void GoNext()
		{
			try
			{
				if (!LeaveCurrentPage())
					return;
				PageSwitching?.Invoke(this, EventArgs.Empty);
				int next = FindVisible(_Current + 1, 1);
				if (next != -1)
					Enter(next, true);
				else
					UpdateButtons();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		void GoBack()
		{
			PageSwitching?.Invoke(this, EventArgs.Empty);
			int prev = FindVisible(_Current - 1, -1);
			if (prev != -1)
				Enter(prev, false);
		}

		void Finish()
		{
			try
			{
				if (!LeaveCurrentPage())
					return;
				var args = new CancelEventArgs();
				BeforeFinish?.Invoke(this, args);
				if (args.Cancel)
					return;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
