/*
 * Form base class that turns off WinForms auto-scaling and scales itself once, when its handle is
 * created, by the screen DPI divided by 96. It then notifies nested DpiAwareControl children. The
 * factor, and whether scaling is needed at all, are measured once per process and cached in
 * statics. ShowDialogTracked keeps a per-thread stack of open modal forms so GetCurrentForm can
 * return the innermost one. StyleToolStrip sizes tool strips and frames their combo and text
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MeldeTia.Tools;
using Dravidor.GUI;

public class DpiAwareForm : Form
{
	/// <summary>
	/// Keyed by managed thread id so nested modal dialogs on one UI thread share a stack; the lock
	/// guards only the shared dictionary lookup.
	/// </summary>
	private static Dictionary<int, Stack<DpiAwareForm>> _dialogStacks = new Dictionary<int, Stack<DpiAwareForm>>();

	/// <summary>
	/// Overrides the border step with an empty method, so strips using it draw no outer border.
	/// </summary>
	private class NoBorderToolStripRenderer : ToolStripSystemRenderer
	{
		public NoBorderToolStripRenderer()
		{
		}

		protected override void OnRenderToolStripBorder(
			ToolStripRenderEventArgs e)
		{
		}
	}

	private static Stack<DpiAwareForm> GetDialogStack()
	{
		lock (_dialogStacks)
		{
			return _dialogStacks.GetOrInsertNew(Thread.CurrentThread.ManagedThreadId);
		}
	}

	public DialogResult ShowDialogTracked()
	{
		var stack = GetDialogStack();
		try
		{
			stack.Push(this);
			return ShowDialog();
		}
		finally
		{
			try
			{
				// Pop runs even if ShowDialog throws, and its own exception is swallowed so it
				// cannot replace the original one.
				stack.Pop();
			}
			catch
			{
			}
		}
	}

	public static DpiAwareForm GetCurrentForm()
	{
		var stack = GetDialogStack();
		if (stack == null || stack.Count == 0)
			return null;
		return stack.Peek();
	}

	public AutoScaleMode CurrentAutoScaleMode => AutoScaleMode;

	private static SizeF _scalingDpi = new SizeF();

	public static SizeF DpiScaleFactor
	{
		get
		{
			// Width 0 means not yet measured; at 144 DPI the factor becomes 1.5 on both axes.
			if (_scalingDpi.Width == 0)
			{
				using (Form frm = new Form())
				using (Graphics gr = frm.CreateGraphics())
					_scalingDpi = new SizeF(gr.DpiX / 96, gr.DpiY / 96);
			}

			return _scalingDpi;
		}
	}

	public static Action<object, StackTrace> ApartmentStateWarning;

	public static bool RequiresDpiScaling
	{
		get
		{
			if (_NeedsDpiScaling == null)
			{
				// Scaling is skipped when either axis is 1 (96 DPI) or 0 (unmeasured).
				var dpi = DpiScaleFactor; var d = dpi.Width == 1 || dpi.Width == 0 || dpi.Height == 1 || dpi.Height == 0;
				_NeedsDpiScaling = !d;
			}
			return _NeedsDpiScaling.Value;
		}
	}

	private static bool? _NeedsDpiScaling;
	private int _titlebarHeightOrZero;
	private bool _isDpiScaled;
	private bool _isLayingOut;

	private System.ComponentModel.IContainer components = null;

	public DpiAwareForm()
	{
		InitializeComponent();

		if (AutoScaleMode != AutoScaleMode.None)
			AutoScaleMode = AutoScaleMode.None;

		if (RequiresDpiScaling)
		{
			// Frame height beyond 38 pixels is kept and added to MaximumSize; e.g. Height 320 with
			// client height 262 gives 20, and negatives clamp to 0.
			_titlebarHeightOrZero = Height - ClientRectangle.Height - 38;
			if (_titlebarHeightOrZero < 0)
				_titlebarHeightOrZero = 0;
		}

		if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			ApartmentStateWarning?.Invoke(this, new StackTrace());

	}

	public bool IsScaled => _isDpiScaled;

	public override Size MaximumSize
	{
		get { return base.MaximumSize; }
		set
		{
			// While InitializeDpiAwareness runs the value passes through unchanged, so its own
			// resizing is not padded.
			if (_titlebarHeightOrZero > 0 && !_isLayingOut)
				base.MaximumSize = new Size(value.Width, value.Height + _titlebarHeightOrZero);
			else
				base.MaximumSize = value;
		}
	}


	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);

		// _isDpiScaled stops a recreated handle from scaling the form a second time.
		if (!_isDpiScaled && RequiresDpiScaling)
			InitializeDpiAwareness();
	}

	private void InitializeDpiAwareness()
	{
		try
		{
			_isLayingOut = true;
			var doRestoreMaximized = false;
			// The form is returned to Normal so the size changes apply, and maximized state is
			// restored afterwards.
			if (WindowState == FormWindowState.Maximized)
			{
				WindowState = FormWindowState.Normal;
				doRestoreMaximized = true;
			}

			// Target size is taken from the unscaled size before anything changes, e.g. 400x300 at
			// factor 1.5 becomes 600x450.
			var actualSize = new Size((int) (this.Width * DpiScaleFactor.Width), (int) (this.Height * DpiScaleFactor.Height));
			if (MinimumSize.Width > 10 && MinimumSize.Height > 10)
				Size = MinimumSize; //It will be pretty much guaranteed not to be DPI-scaled for primitive forms.

			// Scale resizes and moves the child controls; the form's own size is then set
			// explicitly to the precomputed target.
			Scale(DpiScaleFactor);
			Size = actualSize;
			if (doRestoreMaximized)
				WindowState = FormWindowState.Maximized;

			if (StartPosition == FormStartPosition.CenterScreen)
				CenterToScreen();
			else if (StartPosition == FormStartPosition.CenterParent)
				CenterToParent();

			// Set before notifying children, so IsScaled is already true inside their callbacks.
			_isDpiScaled = true;

			foreach (Control c in Controls)
				NotifyDpiAwareControls(c);
		}
		finally
		{
			_isLayingOut = false;
		}
	}

	internal static void NotifyDpiAwareControls(Control c)
	{
		// Recurses through every nested level, not only direct children.
		if (c is DpiAwareControl)
			(c as DpiAwareControl).OnScalingPerformedByParentControl();

		if (c.HasChildren)
			foreach (Control ch in c.Controls)
				NotifyDpiAwareControls(ch);
	}

	public static void StyleToolStrip(ToolStrip th, bool replaceRenderer = true)
	{
		// Height stays fixed at 27 with AutoSize off; only the image size follows the DPI factor.
		th.AutoSize = false;
		th.Height = 27;
		if (RequiresDpiScaling)
			th.ImageScalingSize = new Size((int) (th.ImageScalingSize.Width * DpiScaleFactor.Width), (int) (th.ImageScalingSize.Height * DpiScaleFactor.Height));
		// After the strip paints, a one-pixel gray frame is drawn around each visible combo box
		// and text box item.
		th.Paint += (s, e) =>
		{
			var bar = s as ToolStrip; if (bar == null) return;
			using (var pen = new Pen(Color.Gray))
			foreach (ToolStripItem item in bar.Items)
			{
				var cbi = item as ToolStripComboBox;
				if (cbi != null && cbi.Visible)
				{
					var rect = new Rectangle(cbi.ComboBox.Location.X - 1, cbi.ComboBox.Location.Y - 1, cbi.ComboBox.Size.Width + 1, cbi.ComboBox.Size.Height + 1);
					e.Graphics.DrawRectangle(pen, rect);
				}

				var cti = item as ToolStripTextBox;
				if (cti != null && cti.Visible)
				{
					var rect = new Rectangle(cti.TextBox.Location.X - 1, cti.TextBox.Location.Y - 1, cti.TextBox.Size.Width + 1, cti.TextBox.Size.Height + 1);
					e.Graphics.DrawRectangle(pen, rect);
				}
			}
		};

		if (replaceRenderer)
			th.Renderer = new NoBorderToolStripRenderer();
	}

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}

		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.SuspendLayout();
		// 
		// DpiAwareForm
		// 
		this.ClientSize = new System.Drawing.Size(284, 262);
		this.Name = "DpiAwareForm";
		this.Text = "DpiAwareForm";
		this.ResumeLayout(false);

	}

	#endregion
}
