using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The platforms of an embedded project's source (the nRF Connect SDK's boards, the mbed
	/// targets), each with a check box set for those the project has configurations for; OK hands
	/// the checked ones to the caller, which adds and removes configurations to match.
	/// </summary>
	public class EmbeddedPlatformsWindow : Window
	{
		readonly PlatformItem[] m_Platforms;

		/// <summary>
		/// The IDs of the checked platforms once OK was pressed; null before that.
		/// </summary>
		public string[] CheckedPlatforms { get; private set; }

		public EmbeddedPlatformsWindow(IEmbeddedPlatformSource source)
		{
			m_Platforms = source.LoadPlatforms();

			Title = source.WindowTitle;
			Width = 700;
			Height = 500;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var view = new GridView();
			var check = new FrameworkElementFactory(typeof(CheckBox));
			check.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(PlatformItem.IsChecked)));
			view.Columns.Add(new GridViewColumn { Header = "Use", Width = 40, CellTemplate = new DataTemplate { VisualTree = check } });
			view.Columns.Add(new GridViewColumn { Header = "Platform", Width = 220, DisplayMemberBinding = new Binding(nameof(PlatformItem.ID)) });
			view.Columns.Add(new GridViewColumn { Header = "Name", Width = 200, DisplayMemberBinding = new Binding(nameof(PlatformItem.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Location", Width = 220, DisplayMemberBinding = new Binding(nameof(PlatformItem.Location)) });
			var list = new ListView { View = view, ItemsSource = m_Platforms };

			var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
			ok.Click += (s, e) =>
			{
				CheckedPlatforms = m_Platforms.Where(p => p.IsChecked).Select(p => p.ID).ToArray();
				DialogResult = true;
			};
			Content = ListDialogLayout.Build(list, ok);
		}

		public class PlatformItem
		{
			/// <summary>
			/// What the project's configurations name the platform by (board name, MCU name).
			/// </summary>
			public string ID { get; }
			public string Name { get; }
			public string Location { get; }
			public bool IsChecked { get; set; }

			public PlatformItem(string id, string name, string location, bool isChecked)
			{
				ID = id;
				Name = name;
				Location = location;
				IsChecked = isChecked;
			}
		}
	}
}
