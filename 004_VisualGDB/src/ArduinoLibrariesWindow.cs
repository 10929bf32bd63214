using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The Arduino libraries that the sketch can use (those in the library directories of the project
/// and of the board's platform), each with a check box that is set for the libraries the sketch
/// uses now; OK hands the libraries whose check box changed to the caller, which adds or removes
/// their #include lines in the main sketch (ArduinoProjectHandler.ManageLibraries).
/// </summary>
internal class ArduinoLibrariesWindow : Window
{
    public readonly ControllerImpl Controller;

    public ArduinoLibrariesWindow(ArduinoProject project)
    {
        Controller = new ControllerImpl(project);

        Title = "Arduino libraries";
        Width = 800;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var view = new GridView();
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(ControllerImpl.LibraryRow.IsChecked)));
        view.Columns.Add(new GridViewColumn { Header = "Use", Width = 40, CellTemplate = new DataTemplate { VisualTree = check } });
        view.Columns.Add(new GridViewColumn { Header = "Library", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding("Library.Name") });
        view.Columns.Add(new GridViewColumn { Header = "Version", Width = 80, DisplayMemberBinding = new System.Windows.Data.Binding("Library.Version") });
        view.Columns.Add(new GridViewColumn { Header = "Location", Width = 420, DisplayMemberBinding = new System.Windows.Data.Binding("Library.Folder") });
        var list = new ListView { View = view, ItemsSource = Controller.Libraries };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
        ok.Click += (s, e) => DialogResult = true;
        Content = ListDialogLayout.Build(list, ok);
    }

    /// <summary>
    /// A library folder: its library.properties name and version (the folder name without one),
    /// and the folder that holds its sources (src, or the library folder in the old layout).
    /// </summary>
    public class InstalledLibrary
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Folder { get; set; }
        public string SrcFolder { get; set; }

        public ArduinoCodeModel.BasicKnownLibrary ToBasicLibrary() => new ArduinoCodeModel.BasicKnownLibrary { Folder = Folder, SrcFolder = SrcFolder };

        public static InstalledLibrary TryLoad(string folder)
        {
            string propertiesFile = Path.Combine(folder, "library.properties");
            string srcFolder = Path.Combine(folder, "src");
            bool hasProperties = File.Exists(propertiesFile);
            if (!hasProperties && Directory.GetFiles(folder, "*.h").Length == 0)
                return null;

            var library = new InstalledLibrary
            {
                Name = Path.GetFileName(folder),
                Folder = folder,
                SrcFolder = hasProperties && Directory.Exists(srcFolder) ? srcFolder : folder,
            };

            if (hasProperties)
            {
                var properties = PropertiesFileParser.Parse(propertiesFile);
                library.Name = properties.GetOrDefault("name") ?? library.Name;
                library.Version = properties.GetOrDefault("version");
            }
            return library;
        }
    }

    public class ControllerImpl
    {
        public readonly LibraryRow[] Libraries;

        /// <summary>
        /// Every library of the project's library directories and of the board platform's own
        /// libraries folder; a library is checked when the sketch's last code model compiled it.
        /// A library that stands in several directories is listed from the first one.
        /// </summary>
        public ControllerImpl(ArduinoProject project)
        {
            ArduinoCodeModel model = null;
            try
            {
                model = project.CodeModel;
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to read the Arduino code model");
            }

            var directories = project.GetLibraryDirectories().ToList();
            string platformDirectory = model?.BuildProperties?.FirstOrDefault(p => p.Key == "runtime.platform.path")?.Value;
            if (platformDirectory != null)
                directories.Add(Path.Combine(platformDirectory, "libraries"));

            var usedFolders = (model?.Libraries).EnsureNotNull().Select(l => NativePath.GetFullPathOrNull(l.SourceDirectory)).Where(d => d != null).ToList();
            var names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var rows = new List<LibraryRow>();
            foreach (string directory in directories.Where(d => d != null && Directory.Exists(d)))
            {
                foreach (string folder in Directory.GetDirectories(directory))
                {
                    InstalledLibrary library;
                    try
                    {
                        library = InstalledLibrary.TryLoad(folder);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.Log.Error(ex, "failed to read the Arduino library in " + folder);
                        continue;
                    }

                    if (library == null || !names.Add(library.Name))
                        continue;
                    bool used = usedFolders.Any(d => NativePath.ArePathsEqual(d, library.SrcFolder) || NativePath.ArePathsEqual(d, library.Folder));
                    rows.Add(new LibraryRow(library, used));
                }
            }

            Libraries = rows.OrderBy(r => r.Library.Name, StringComparer.InvariantCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// The libraries whose check box is no longer as it was: Add for the ones to include.
        /// </summary>
        public LibraryRow[] GetChanges() => Libraries.Where(r => r.IsChecked != r.WasChecked).ToArray();

        public class LibraryRow
        {
            public InstalledLibrary Library { get; }
            public bool WasChecked { get; }
            public bool IsChecked { get; set; }

            public bool Add => IsChecked;

            public LibraryRow(InstalledLibrary library, bool isChecked)
            {
                Library = library;
                WasChecked = IsChecked = isChecked;
            }
        }
    }
}
