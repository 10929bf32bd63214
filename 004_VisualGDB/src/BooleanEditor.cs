/*
 * Shows one boolean property entry as a check box and converts between its checked state and the
 * entry's text for true and false. The constructor sets the default before attaching the caller's
 * handler, so that first change does not raise it.
 */
using System;
using System.Windows.Forms;
using BSPEngine;

public class BooleanEditor : CheckBox, IPropertyEditor
{
	protected readonly BSPEngine.PropertyEntry.Boolean booleanEntry;

	public PropertyEntry Property { get { return booleanEntry; } }

	public BooleanEditor(PropertyEntry.Boolean entry, EventHandler handler)
	{
		booleanEntry = entry;

		Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
		UseVisualStyleBackColor = true;
		AutoSize = true;
		ResetToDefault();
		CheckedChanged += handler;
	}

	public bool TrySelectValue(string value)
	{
		// The true text is tried first, then the false text, then a plain bool parse. An empty
		// input matches whichever text is also empty, and true wins when both are empty.
		if(value == booleanEntry.ValueForTrue || (string.IsNullOrEmpty(value) && string.IsNullOrEmpty(booleanEntry.ValueForTrue)))
		{
			Checked = true;
			return true;
		}
		if(value == booleanEntry.ValueForFalse || (string.IsNullOrEmpty(value) && string.IsNullOrEmpty(booleanEntry.ValueForFalse)))
		{
			Checked = false;
			return true;
		}
		bool result = false;
		if(bool.TryParse(value, out result))
		{
			Checked = result;
			return true;
		}
		return false;
	}

	public bool ResetToDefault()
	{
		Checked = booleanEntry.DefaultValue;
		return true;
	}

	public string GetValue()
	{
		// With neither text set the result is "True" or "False". When only the other state's text
		// exists, the result is empty.
		if (booleanEntry.ValueForTrue == null && booleanEntry.ValueForFalse == null)
			return Checked.ToString();
		else if (Checked && booleanEntry.ValueForTrue != null)
			return booleanEntry.ValueForTrue;
		else if (!Checked && booleanEntry.ValueForFalse != null)
			return booleanEntry.ValueForFalse;
		else
			return "";
	}

	public string GetGnuArgument()
	{
		// The prefix is joined with no separator, so a prefix "-f" and a true text "x" give "-fx".
		return booleanEntry.GNUPrefix + GetValue();
	}
}
