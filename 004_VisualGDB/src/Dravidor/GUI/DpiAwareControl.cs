using System;
using System.Windows.Forms;

namespace Dravidor.GUI
{
	/// <summary>
	/// User control that scales itself by hand, like <see cref="DpiAwareForm"/>, unless the form
	/// holding it has already scaled it (the form then calls OnScalingPerformedByParentControl).
	/// </summary>
	public class DpiAwareControl : UserControl
	{
		private bool _isDpiScaled;

		public DpiAwareControl()
		{
			// Built-in autoscaling would stack on top of the manual Scale call.
			AutoScaleMode = AutoScaleMode.None;
		}

		public bool IsScaled => _isDpiScaled;

		internal void OnScalingPerformedByParentControl()
		{
			_isDpiScaled = true;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);

			if (_isDpiScaled || !DpiAwareForm.RequiresDpiScaling)
				return;

			// A DpiAwareForm scales its children when its own handle is created, which happens
			// before theirs, so only a control hosted elsewhere gets here unscaled.
			var form = FindForm() as DpiAwareForm;
			if (form != null && form.IsScaled)
				return;

			Scale(DpiAwareForm.DpiScaleFactor);
			_isDpiScaled = true;
		}
	}
}
