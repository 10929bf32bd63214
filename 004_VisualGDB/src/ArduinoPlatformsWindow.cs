using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The boards of the installed Arduino platforms, each with a check box that is set for the boards
/// the project has configurations for; OK hands the boards whose check box changed to the caller,
/// which adds or removes their configurations (ArduinoProjectHandler.ManagePlatforms).
/// </summary>
internal class ArduinoPlatformsWindow : Window
{
    public readonly ControllerImpl Controller;

    public ArduinoPlatformsWindow(ArduinoProject project)
    {
        Controller = new ControllerImpl(project);

        Title = "Arduino platforms and boards";
        Width = 800;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var view = new GridView();
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(ControllerImpl.BoardWrapper.IsChecked)));
        view.Columns.Add(new GridViewColumn { Header = "Use", Width = 40, CellTemplate = new DataTemplate { VisualTree = check } });
        view.Columns.Add(new GridViewColumn { Header = "Board", Width = 260, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ControllerImpl.BoardWrapper.Name)) });
        view.Columns.Add(new GridViewColumn { Header = "Platform", Width = 200, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ControllerImpl.BoardWrapper.Platform)) });
        view.Columns.Add(new GridViewColumn { Header = "ID", Width = 260, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(ControllerImpl.BoardWrapper.FQN)) });
        var list = new ListView { View = view, ItemsSource = Controller.Boards };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
        ok.Click += (s, e) => DialogResult = true;
        Content = ListDialogLayout.Build(list, ok);
    }

    public class ControllerImpl
    {
        public readonly BoardWrapper[] Boards;

        /// <summary>
        /// The boards of every installed platform (packages/&lt;packager&gt;/hardware/&lt;architecture&gt;/&lt;version&gt;/boards.txt),
        /// by name; a board is checked when a configuration of the project builds for it.
        /// </summary>
        public ControllerImpl(ArduinoProject project)
            : this(project.ProjectSettings.Configurations.EnsureNotNull()
                .Select(c => (c.BuildSettingsExtension as ArduinoBuildSubsystemSettingsExtension)?.BoardID)
                .Where(id => id != null))
        {
        }

        /// <summary>
        /// The same boards, checked for the given board IDs (none for a new project's board page).
        /// </summary>
        public ControllerImpl(IEnumerable<string> usedBoardIDs)
        {
            var usedBoards = new HashSet<string>(usedBoardIDs, StringComparer.InvariantCultureIgnoreCase);

            var boards = new List<BoardWrapper>();
            var packages = ArduinoEnvironment.Packages;
            packages.Refresh(false);
            foreach (var platform in packages.InstalledPlatforms)
            {
                string directory = packages.TryGetLocationForTool(platform.Key);
                string boardsFile = directory == null ? null : Path.Combine(directory, "boards.txt");
                if (boardsFile == null || !File.Exists(boardsFile))
                    continue;

                Dictionary<string, string> properties;
                try
                {
                    properties = PropertiesFileParser.Parse(boardsFile);
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to read " + boardsFile);
                    continue;
                }

                foreach (var kv in properties)
                {
                    // "<board>.name" names a board; the longer keys are its other properties.
                    if (!kv.Key.EndsWith(".name") || kv.Key.IndexOf('.') != kv.Key.Length - 5)
                        continue;
                    string id = kv.Key.Substring(0, kv.Key.Length - 5);
                    string fqn = platform.Key.Packager + ":" + platform.Key.Name + ":" + id;
                    boards.Add(new BoardWrapper(fqn, kv.Value, platform.Value?.name ?? platform.Key.Name, properties, id, usedBoards.Contains(fqn)));
                }
            }

            Boards = boards.OrderBy(b => b.Name, StringComparer.InvariantCultureIgnoreCase).ToArray();
        }

        /// <summary>
        /// The boards whose check box is no longer as it was.
        /// </summary>
        public BoardWrapper[] GetChangedBoards() => Boards.Where(b => b.IsChecked != b.WasChecked).ToArray();

        public class BoardWrapper
        {
            readonly Dictionary<string, string> _BoardProperties;
            readonly string _ID;

            public string FQN { get; }
            public string Name { get; }
            public string Platform { get; }
            public bool WasChecked { get; }
            public bool IsChecked { get; set; }

            public BoardWrapper(string fqn, string name, string platform, Dictionary<string, string> boardProperties, string id, bool isChecked)
            {
                FQN = fqn;
                Name = name;
                Platform = platform;
                _BoardProperties = boardProperties;
                _ID = id;
                WasChecked = IsChecked = isChecked;
            }

            /// <summary>
            /// The board's menu options (&lt;board&gt;.menu.&lt;menu&gt;.&lt;option&gt;) at their
            /// defaults: the first option that boards.txt lists for each menu.
            /// </summary>
            public PropertyDictionary GetDefaultProperties()
            {
                var defaults = new Dictionary<string, string>();
                string prefix = _ID + ".menu.";
                foreach (var kv in _BoardProperties)
                {
                    if (!kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                        continue;
                    string[] parts = kv.Key.Substring(prefix.Length).Split('.');
                    if (parts.Length == 2 && !defaults.ContainsKey(parts[0]))
                        defaults[parts[0]] = parts[1];
                }
                return PropertyDictionary.MakePropertyDictionary(defaults);
            }

            public override string ToString() => Name + " (" + FQN + ")";
        }
    }
}
