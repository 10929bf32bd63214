using System;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The project properties close (keeping the settings) and then run projectAction.
	/// </summary>
	public delegate void CloseAndRunHandler(object sender, Action projectAction);
}
