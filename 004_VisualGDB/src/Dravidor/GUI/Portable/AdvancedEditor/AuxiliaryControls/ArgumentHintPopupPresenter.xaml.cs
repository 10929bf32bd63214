/*
 * Hosts the XAML content of the argument-hint popup and exposes the session it was created for,
 * which is set after the markup has loaded.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public partial class ArgumentHintPopupPresenter : UserControl
	{
	    public ArgumentHintPopupPresenter(ArgumentHintSession session)
		{
			this.InitializeComponent();
		    Session = session;
		}

	    public ArgumentHintSession Session { get; }
	}
}
