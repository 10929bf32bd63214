using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;

/// <summary>
/// The debugger value popups that are open over an editor.
/// </summary>
public class PopupsCollection : ObservableCollection<Popup>
{
}
