using System;

namespace VisualGDB.WPF.Wizards.Controls
{
	/// <summary>
	/// A button offered next to a missing-tool warning (moved here out of
	/// CommonToolLocatorControl.xaml.cs, so that the tool checks that name it build without that
	/// control).
	/// </summary>
	public class CommonToolAction
	{
		public string Name { get; set; }
		public readonly Action Handler;

		public CommonToolAction(string name, Action handler)
		{
			Name = name;
			Handler = handler;
		}
	}
}
