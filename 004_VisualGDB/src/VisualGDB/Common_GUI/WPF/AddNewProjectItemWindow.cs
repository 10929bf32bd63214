/*
 * Runs a modal picker where the user chooses the kind of project item to add, a target folder and
 * a file name, and returns the choice as a RunResult. The window is a thin view over the nested
 * Controller, which is its DataContext and holds all state. Changing the selected item or the
 * folder makes the Controller ask the caller's callbacks for a unique name, replacing whatever
 * name was there. Both Run overloads build a Controller, show the window, and call ExportResult
 * only after the dialog is accepted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for AddNewProjectItemWindow.xaml
  /// </summary>
  public partial class AddNewProjectItemWindow : Window
  {
    public enum ItemType { GenericFile, CPlusPlusFile, Executable, StaticLibrary, SharedLibrary, ArduinoFile, ImportedFolder, UnitTest, Qt, Custom, VisualGDBWizard };
    public enum BuiltinItemType { None, CPPSource, CSource, CPPHeader };

    /// <summary>
    /// Supplied by the caller: GetUniqueItemName proposes a non-clashing name for a folder and name
    /// base, and BrowseForFolder returns a new folder or null if nothing was chosen.
    /// </summary>
    public interface INewProjectWindowItemCallbacks
    {
      string GetUniqueItemName(string location, string nameBase);
      string BrowseForFolder(string location);
    }

    /// <summary>
    /// One entry in the list of item kinds; ToString returns Name, so a list showing the item
    /// without a template displays that text.
    /// </summary>
    public class Item
    {
      public object Tag { get; set; }
      public ItemType Type { get; set; }
      public BuiltinItemType BuiltinType;
      public string Name { get; set; }
      public string FileNameBase { get; set; }
      public override string ToString()
      {
        return Name;
      }
      public ImageSource CustomIconSource { get; set; }
    }

    private readonly Controller _Controller;

    public AddNewProjectItemWindow(Controller controller)
    {
      InitializeComponent();
      DataContext = _Controller = controller;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
      _Controller.Browse();
    }

      /// <summary>
      /// Accept button: setting DialogResult closes the modal window and makes ShowDialog return
      /// true.
      /// </summary>
      private void Button_Click(object sender, RoutedEventArgs e)
      {
          this.DialogResult = true;
      }

      /// <summary>
      /// Cancel button: closes the window with a false result, which Run turns into cancellation.
      /// </summary>
      private void Button_Click_1(object sender, RoutedEventArgs e)
      {
          this.DialogResult = false;
      }

    /// <summary>
    /// Bindable state of the window; property setters raise PropertyChanged by hand so the bound
    /// controls refresh.
    /// </summary>
    public class Controller : INotifyPropertyChanged
    {
      private string _ItemLocation;
      private bool _ShowSolutionFields;
      public event PropertyChangedEventHandler PropertyChanged;
      public Item[] Items { get; set; }
      public INewProjectWindowItemCallbacks Callbacks;

      private Item _SelectedItem;

      /// <summary>
      /// Plain auto-property with no notification; user edits here are overwritten whenever
      /// SelectedItem or ItemLocation changes.
      /// </summary>
      public string ItemName { get; set; }
      public bool ShowSolutionFields
      {
        get { return _ShowSolutionFields; }
        set 
        { 
          _ShowSolutionFields = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSolutionFields)));
        }
      }

      public Item SelectedItem
      {
        get { return _SelectedItem; }
        set
        {
          if (value == _SelectedItem)
            return;

          _SelectedItem = value;
          // CanProceed depends only on the selection, so it is re-announced here rather than in
          // its own setter.
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanProceed)));

          if (value == null)
            ItemName = "";
          else
            ItemName = Callbacks.GetUniqueItemName(ItemLocation, value.FileNameBase);

          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
        }
      }

      public bool CanProceed
      {
        get { return _SelectedItem != null; }
      }

      public string ItemLocation
      {
        get { return _ItemLocation; }
        set
        {
          // The name is recomputed for every new location, since a name unique in one folder may
          // clash in another.
          _ItemLocation = value;

          if (_SelectedItem == null)
            ItemName = "";
          else
            ItemName = Callbacks.GetUniqueItemName(ItemLocation, _SelectedItem.FileNameBase);

          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemName)));
        }
      }

      public void Browse()
      {
        try
        {
          // A null result means the browse was dismissed, and the current location is kept.
          string newLocation = Callbacks.BrowseForFolder(ItemLocation);
          if (newLocation != null)
          {
            ItemLocation = newLocation;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemLocation)));
          }
        }
        catch
        { }
      }

      /// <summary>
      /// Called only after the dialog is accepted; with no selection it throws instead of returning
      /// a result without an Item.
      /// </summary>
      public RunResult ExportResult()
      {
        if (_SelectedItem == null)
          throw new Exception("No item selected");

        string fullName = ItemName ?? "";
        // When the name normalizes to empty, the selected item's normalized FileNameBase is
        // appended to it.
        if (PathUtil2.NormalizePath(fullName) == "")
        {
          if (_SelectedItem?.FileNameBase != null)
            fullName += PathUtil2.NormalizePath(_SelectedItem.FileNameBase);
        }

        return new RunResult { Item = _SelectedItem, FinalName = fullName, Location = ItemLocation };
      }
    }

    public struct RunResult
    {
      public Item Item;
      public string Location, FinalName;
    }

    public static RunResult Run(Item[] items, string initialLocation, INewProjectWindowItemCallbacks callbacks)
    {
      // Initializer order matters: ItemLocation is set while nothing is selected, so the
      // not-yet-assigned Callbacks are not called.
      Controller result = new Controller { Items = items, ItemLocation = initialLocation, Callbacks = callbacks };

      // A false or null dialog result becomes an OperationCanceledException, so callers of this
      // overload must catch it.
      if (!AppHost.ShowDialog(new AddNewProjectItemWindow(result)).GetValueOrDefault())
        throw new OperationCanceledException();

      return result.ExportResult();
    }

    /// <summary>
    /// The form that the project trees use: the dialog is shown through the GUI service (owned by
    /// the IDE's windows) with selectedItem chosen at first (when given), and a dismissed dialog
    /// gives a result without an Item instead of throwing.
    /// </summary>
    public static RunResult Run(Dravidor.GUI.Portable.Services.PortableGUIService gui, Item[] items, string initialLocation, INewProjectWindowItemCallbacks callbacks, Item selectedItem)
    {
      Controller result = new Controller { Items = items, ItemLocation = initialLocation, Callbacks = callbacks };
      if (selectedItem != null)
        result.SelectedItem = selectedItem;

      // With a null gui the window is shown with plain ShowDialog; either way a result other than
      // true returns default(RunResult), whose Item is null.
      if (AppHost.Invoke(() => { var window = new AddNewProjectItemWindow(result); return gui?.ShowModalWindowSync(window) ?? window.ShowDialog(); }) != true)
        return default(RunResult);

      return result.ExportResult();
    }

    private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Double-clicking a list entry that is an Item accepts the dialog, like pressing the accept
      // button.
      if ((sender as ListBox)?.SelectedItem is Item)
        DialogResult = true;
    }

    private void ListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {

    }
  }
}
