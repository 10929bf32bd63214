/*
 * Defines a WPF margin that is always enabled, 16 units in size, and acts as its own visual
 * element. ApplyTheme themes it and installs it through ExtensibilityHelper once per instance.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;

class ChangesetMargin : ContentControl, IWpfTextViewMargin
{
	bool _Initialized;
	public double MarginSize => 16;
	public bool Enabled => true;
	public FrameworkElement VisualElement => this;
	public void Dispose()
	{
	}

	public ITextViewMargin GetTextViewMargin(string marginName)
	{
		return null;
	}

	public void ApplyTheme()
	{
		// This guard keeps repeated ApplyTheme calls from theming or installing the same control a
		// second time.
		if (_Initialized)
			return;
		_Initialized = true;
		ExtensibilityHelper.GetInstance().ThemingEngine.ThemeControl(this);
		ExtensibilityHelper.GetInstance().Install(this);
	}
}
