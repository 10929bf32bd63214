using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MeldeTia.Tools;

/// <summary>
/// The library.properties fields of an Arduino library (name, version, author, maintainer, the
/// descriptions, category, URL and architectures); for a new library also the folder it is made in
/// and its main header and source file. OK runs the caller's ValidateSettings handlers first: one
/// that throws keeps the window open with its message.
/// </summary>
internal class ArduinoLibraryPropertiesWindow : Window
{
    public readonly ControllerImpl Controller;

    public event EventHandler ValidateSettings;

    public ArduinoLibraryPropertiesWindow(ControllerImpl controller)
    {
        Controller = controller;
        if (controller.IsNewLibrary && controller.MainHeaderFile == null)
        {
            controller.MainHeaderFile = controller.LibraryName + ".h";
            controller.MainSourceFile = controller.LibraryName + ".cpp";
            controller.HasMainSourceFile = true;
        }

        Title = controller.IsNewLibrary ? "New Arduino library" : "Arduino library properties";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid { Margin = new Thickness(10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (controller.IsNewLibrary)
            AddField(grid, "Create in:", nameof(ControllerImpl.ParentDirectory));
        AddField(grid, "Name:", nameof(ControllerImpl.LibraryName));
        AddField(grid, "Version:", nameof(ControllerImpl.Version));
        AddField(grid, "Author:", nameof(ControllerImpl.Author));
        AddField(grid, "Maintainer:", nameof(ControllerImpl.Maintainer));
        AddField(grid, "Sentence:", nameof(ControllerImpl.Sentence));
        AddField(grid, "Paragraph:", nameof(ControllerImpl.Paragraph));
        AddField(grid, "Category:", nameof(ControllerImpl.Category));
        AddField(grid, "URL:", nameof(ControllerImpl.Url));
        AddField(grid, "Architectures:", nameof(ControllerImpl.Architectures));
        if (controller.IsNewLibrary)
        {
            AddField(grid, "Main header file:", nameof(ControllerImpl.MainHeaderFile));
            var hasSource = new CheckBox { Content = "Create a source file:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 5, 2) };
            hasSource.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ControllerImpl.HasMainSourceFile)) { Source = controller });
            AddRow(grid, hasSource, nameof(ControllerImpl.MainSourceFile));
        }

        Content = FormDialogLayout.Build(grid, (s, e) => Accept());
    }

    void AddField(Grid grid, string label, string property)
    {
        AddRow(grid, new Label { Content = label, VerticalAlignment = VerticalAlignment.Center }, property);
    }

    void AddRow(Grid grid, FrameworkElement label, string property)
    {
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
        text.SetBinding(TextBox.TextProperty, new Binding(property) { Source = Controller, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        Grid.SetRow(label, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        grid.Children.Add(label);
        grid.Children.Add(text);
    }

    void Accept()
    {
        try
        {
            if (string.IsNullOrEmpty(Controller.LibraryName))
                throw new Exception("Please specify the library name");
            ValidateSettings?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Dialogs2.ReportException(ex);
            return;
        }

        DialogResult = true;
    }

    public class ControllerImpl
    {
        readonly HashSet<string> _StandardLibraryDirectories;

        public readonly bool IsNewLibrary;

        /// <summary>
        /// The folder that a new library is made in (the library gets its own folder there).
        /// </summary>
        public string ParentDirectory { get; set; }

        public string LibraryName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Maintainer { get; set; }
        public string Sentence { get; set; }
        public string Paragraph { get; set; }
        public string Category { get; set; }
        public string Url { get; set; }
        public string Architectures { get; set; }

        public string MainHeaderFile { get; set; }
        public bool HasMainSourceFile { get; set; }
        public string MainSourceFile { get; set; }

        /// <summary>
        /// directory: where a new library is made (null when editing); properties: the
        /// library.properties of the library being edited (null for a new one); standardDirectories:
        /// the library directories that the build searches already.
        /// </summary>
        public ControllerImpl(string directory, bool isNewLibrary, Dictionary<string, string> properties, HashSet<string> standardDirectories)
        {
            ParentDirectory = directory;
            IsNewLibrary = isNewLibrary;
            _StandardLibraryDirectories = standardDirectories ?? new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            if (properties != null)
            {
                LibraryName = properties.GetOrDefault("name");
                Version = properties.GetOrDefault("version");
                Author = properties.GetOrDefault("author");
                Maintainer = properties.GetOrDefault("maintainer");
                Sentence = properties.GetOrDefault("sentence");
                Paragraph = properties.GetOrDefault("paragraph");
                Category = properties.GetOrDefault("category");
                Url = properties.GetOrDefault("url");
                Architectures = properties.GetOrDefault("architectures");
            }
        }

        /// <summary>
        /// The folder of the new library: its name under the parent directory.
        /// </summary>
        public string FinalDirectory => Path.Combine(ParentDirectory ?? "", LibraryName ?? "");

        /// <summary>
        /// Whether the new library is made outside the library directories that the build
        /// searches, so that its parent directory must be added to the project's.
        /// </summary>
        public bool IsOutsideStandardLibraryPath => ParentDirectory != null && !_StandardLibraryDirectories.Contains(ParentDirectory);

        /// <summary>
        /// The library.properties fields with a value (architectures "*" when none is given for a
        /// new library, and its main header as the includes of a new one).
        /// </summary>
        public Dictionary<string, string> BuildFinalDictionary()
        {
            var result = new Dictionary<string, string>();
            void Set(string key, string value)
            {
                if (!string.IsNullOrEmpty(value))
                    result[key] = value;
            }

            Set("name", LibraryName);
            Set("version", Version);
            Set("author", Author);
            Set("maintainer", Maintainer);
            Set("sentence", Sentence);
            Set("paragraph", Paragraph);
            Set("category", Category);
            Set("url", Url);
            Set("architectures", IsNewLibrary && string.IsNullOrEmpty(Architectures) ? "*" : Architectures);
            if (IsNewLibrary)
                Set("includes", MainHeaderFile);
            return result;
        }
    }
}
