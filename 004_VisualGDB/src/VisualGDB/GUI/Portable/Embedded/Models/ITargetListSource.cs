/*
 * Observable source of selectable targets: it gives a status, the target list, hint and prompt
 * texts and a window title, creates a toolchain controller, and opens the toolchain documentation.
 */
using Dravidor.GUI.Portable.Controls;
using System.ComponentModel;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.GUI.Portable.Embedded.Models
{
	public interface ITargetListSource : INotifyPropertyChanged
	{		
		StatusReport Status { get; }
		SelectableTarget[] Targets { get; }
		string PlatformListHint { get; }
		string WindowTitle { get; }
		string ToolchainPrompt { get; }
		string MissingToolchainHint { get; }
		ToolchainSelectionController CreateToolchainController();
		void OpenToolchainDocumentation();
	}
}
