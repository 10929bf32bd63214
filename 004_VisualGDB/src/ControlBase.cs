using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// Base of the single-line setting editors: the derived control names the inner control that
/// holds the value, and the control's Text reads and writes that value.
/// </summary>
public abstract class ControlBase : UserControl
{
	protected abstract Control EditorControl { get; }

	public abstract string Value { get; set; }

	[Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public override string Text
	{
		get => Value;
		set => Value = value;
	}
}
