using System;
using System.Windows;

namespace VisualGDB.AutoTests
{
	/// <summary>
	/// What a remote test looks for in the WPF visual tree. TypeName matches the short or the full
	/// type name; fields left null match any control.
	/// </summary>
	[Serializable]
	public class WPFControlSearchRequest
	{
		public string TypeName;
		public string Name;

		public bool IsMatch(DependencyObject control)
		{
			if (control == null)
				return false;
			if (TypeName != null && control.GetType().Name != TypeName && control.GetType().FullName != TypeName)
				return false;
			if (Name != null && (control as FrameworkElement)?.Name != Name)
				return false;
			return true;
		}
	}
}
