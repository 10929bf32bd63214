using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Picks directories (and, with ShowFileNodes, files) below a folder of a host: the folder's
	/// tree with a check box on each entry. The result is the checked entries' paths relative to
	/// the folder ('/'-separated); an entry under a checked directory is not listed again.
	/// </summary>
	internal partial class SubdirectoryPickerWindow : Window
	{
		public class DirectoryPickerWindowSettings
		{
			public string Prompt;
			public bool ShowFileNodes;
			/// <summary>
			/// The relative paths checked when the window opens.
			/// </summary>
			public string[] InitialValues;
			/// <summary>
			/// The folder on RemoteHost (on this computer when RemoteHost is not valid).
			/// </summary>
			public string RootFolder;
			public RemoteHostSettings RemoteHost;
		}

		public SubdirectoryPickerWindow(DirectoryPickerWindowSettings settings)
		{
			Controller = new ControllerImpl(settings);
			DataContext = Controller;
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public class Node : ObservableBase
		{
			bool _IsChecked;

			public Node(string name, string relativePath, bool isDirectory)
			{
				Name = name;
				RelativePath = relativePath;
				IsDirectory = isDirectory;
			}

			public string Name { get; }
			public string RelativePath { get; }
			public bool IsDirectory { get; }
			public List<Node> Children { get; } = new List<Node>();

			public bool IsChecked
			{
				get { return _IsChecked; }
				set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); }
			}
		}

		public class ControllerImpl : ObservableBase
		{
			public ControllerImpl(DirectoryPickerWindowSettings settings)
			{
				Prompt = settings.Prompt;
				try
				{
					// The whole tree is read at once: the window checks entries at any depth.
					DirectoryListing listing;
					using (var runner = AppHost.ActionRunner.Connections.Connect(settings.RemoteHost, ConnectionMode.Default, null))
						listing = runner.ListRemoteDirectory(settings.RootFolder, null, SyncPolicy.h, null);
					Nodes = CreateChildren(listing.Root, "", settings.ShowFileNodes);
				}
				catch (Exception ex)
				{
					Nodes = new List<Node>();
					Error = "Cannot list " + settings.RootFolder + ": " + ex.Message;
				}

				var initial = new HashSet<string>((settings.InitialValues ?? new string[0]).Select(Normalize), StringComparer.Ordinal);
				foreach (var node in AllNodes(Nodes))
					node.IsChecked = initial.Contains(node.RelativePath);
			}

			static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

			static List<Node> CreateChildren(DirectoryListing.DirectoryInfo directory, string prefix, bool showFiles)
			{
				var result = new List<Node>();
				foreach (var subdirectory in directory.Subdirectories.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
				{
					var node = new Node(subdirectory.Name, prefix + subdirectory.Name, true);
					node.Children.AddRange(CreateChildren(subdirectory, node.RelativePath + "/", showFiles));
					result.Add(node);
				}
				if (showFiles)
					foreach (var file in directory.Files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
						result.Add(new Node(file.Name, prefix + file.Name, false));
				return result;
			}

			static IEnumerable<Node> AllNodes(IEnumerable<Node> nodes)
			{
				foreach (var node in nodes)
				{
					yield return node;
					foreach (var child in AllNodes(node.Children))
						yield return child;
				}
			}

			static IEnumerable<Node> TopmostChecked(IEnumerable<Node> nodes)
			{
				foreach (var node in nodes)
				{
					if (node.IsChecked)
						yield return node;
					else
						foreach (var child in TopmostChecked(node.Children))
							yield return child;
				}
			}

			public string Prompt { get; }

			/// <summary>
			/// Why the folder could not be listed; null when it was.
			/// </summary>
			public string Error { get; }

			public List<Node> Nodes { get; }

			public string[] SelectedDirectories => TopmostChecked(Nodes).Select(n => n.RelativePath).ToArray();
		}
	}
}
