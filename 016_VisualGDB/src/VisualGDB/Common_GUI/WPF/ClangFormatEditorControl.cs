using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The visual editor of a .clang-format file (ClangFormatFrame hosts it): the file's settings,
	/// nested ones under their parent's key, each value editable, a style to base it on from the
	/// built-in styles, and a new setting to add. Every edit changes the settings document the
	/// frame attached and raises Controller.SettingChanged, so that the frame writes it back to the
	/// text. When the text was edited elsewhere (ReparsePending) a bar offers to reload it. The style
	/// can be tried on an open C/C++ document.
	/// </summary>
	public class ClangFormatEditorControl : UserControl
	{
		const string BasedOnStyleKey = "BasedOnStyle";

		/// <summary>
		/// What the editor works on: the style file, the built-in styles (name, then the style's
		/// text), the text of the style as it stands and the documents that it can be applied to.
		/// </summary>
		public interface IBackend
		{
			Dictionary<string, string> BuiltInStyles { get; }
			string StyleFilePath { get; }
			IRunningDocument[] GetRunningDocuments();
			string GetStyleAsText();
		}

		/// <summary>
		/// An open document that the style can be applied to; ToString gives its path.
		/// </summary>
		public interface IRunningDocument
		{
			void ApplyStyle(string style);
		}

		/// <summary>
		/// The settings document being edited, and whether the text has changed since it was read.
		/// </summary>
		public class ControllerImpl
		{
			readonly ClangFormatEditorControl _Owner;
			bool _ReparsePending;

			internal ControllerImpl(ClangFormatEditorControl owner)
			{
				_Owner = owner;
			}

			internal ClangFormatSettingsDocument Document { get; private set; }

			public event EventHandler SettingChanged;

			public bool ReparsePending
			{
				get => _ReparsePending;
				set
				{
					_ReparsePending = value;
					_Owner._ReparseBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				}
			}

			public void AttachConfigurationObject(ClangFormatSettingsDocument config)
			{
				Document = config ?? new ClangFormatSettingsDocument();
				_Owner.ShowSettings();
			}

			public ClangFormatSettingsDocument GetConfigurationObjectForSaving() => Document ?? new ClangFormatSettingsDocument();

			internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
		}

		readonly IBackend _Backend;
		readonly StackPanel _Settings = new StackPanel();
		readonly DockPanel _ReparseBar = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4) };
		readonly ComboBox _BaseStyle = new ComboBox { Margin = new Thickness(4), MinWidth = 150 };
		readonly TextBox _NewKey = new TextBox { Margin = new Thickness(4), MinWidth = 150 };
		readonly TextBox _NewValue = new TextBox { Margin = new Thickness(4), MinWidth = 100 };
		readonly ComboBox _Documents = new ComboBox { Margin = new Thickness(4), MinWidth = 250 };
		bool _Showing;

		public readonly ControllerImpl Controller;

		public event EventHandler OpenAsTextClicked;
		public event EventHandler ReparseRequested;

		public ClangFormatEditorControl(IBackend backend)
		{
			_Backend = backend;
			Controller = new ControllerImpl(this);

			var reload = new Button { Content = "Reload", Margin = new Thickness(4, 0, 0, 0) };
			reload.Click += (s, e) => ReparseRequested?.Invoke(this, EventArgs.Empty);
			DockPanel.SetDock(reload, Dock.Right);
			_ReparseBar.Children.Add(reload);
			_ReparseBar.Children.Add(new TextBlock { Text = "The file was edited as text. Reload it to see the changes here.", VerticalAlignment = VerticalAlignment.Center });

			var openAsText = new Button { Content = "Open as text", Margin = new Thickness(4) };
			openAsText.Click += (s, e) => OpenAsTextClicked?.Invoke(this, EventArgs.Empty);
			var header = Row(new TextBlock { Text = backend?.StyleFilePath, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center }, openAsText);

			_BaseStyle.ItemsSource = (backend?.BuiltInStyles?.Keys ?? Enumerable.Empty<string>()).OrderBy(k => k).ToArray();
			_BaseStyle.SelectionChanged += (s, e) => { if (!_Showing && _BaseStyle.SelectedItem is string style) SetValue(BasedOnStyleKey, style); };

			var add = new Button { Content = "Add setting", Margin = new Thickness(4) };
			add.Click += (s, e) => AddSetting();

			var refresh = new Button { Content = "Refresh list", Margin = new Thickness(4) };
			refresh.Click += (s, e) => _Documents.ItemsSource = _Backend?.GetRunningDocuments();
			var apply = new Button { Content = "Apply style to document", Margin = new Thickness(4) };
			apply.Click += (s, e) => (_Documents.SelectedItem as IRunningDocument)?.ApplyStyle(_Backend.GetStyleAsText());

			var top = new StackPanel();
			top.Children.Add(header);
			top.Children.Add(_ReparseBar);
			top.Children.Add(Row(new TextBlock { Text = "Based on style:", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center }, _BaseStyle));
			var bottom = new StackPanel();
			bottom.Children.Add(Row(new TextBlock { Text = "New setting:", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center }, _NewKey, _NewValue, add));
			bottom.Children.Add(Row(_Documents, refresh, apply));

			var root = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			DockPanel.SetDock(bottom, Dock.Bottom);
			root.Children.Add(top);
			root.Children.Add(bottom);
			root.Children.Add(new ScrollViewer { Content = _Settings, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
			Content = root;
		}

		static StackPanel Row(params UIElement[] children)
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal };
			foreach (var child in children)
				row.Children.Add(child);
			return row;
		}

		void ShowSettings()
		{
			_Showing = true;
			try
			{
				_Settings.Children.Clear();
				foreach (var entry in Controller.Document.c)
					AddRows(entry, "");
				_BaseStyle.SelectedItem = (Controller.Document.c.OfType<ClangFormatSettingsDocument.Entry.Scalar>().FirstOrDefault(e => ((ClangFormatSettingsDocument.Entry)e).c == BasedOnStyleKey))?.c;
			}
			finally
			{
				_Showing = false;
			}
		}

		void AddRows(ClangFormatSettingsDocument.Entry entry, string indent)
		{
			if (entry is ClangFormatSettingsDocument.Entry.Scalar scalar)
			{
				var value = new TextBox { Text = scalar.c, Margin = new Thickness(4, 1, 4, 1), MinWidth = 150 };
				value.LostFocus += (s, e) =>
				{
					if (scalar.c == value.Text)
						return;
					scalar.c = value.Text;
					Controller.OnSettingChanged();
				};
				_Settings.Children.Add(Row(new TextBlock { Text = indent + ((ClangFormatSettingsDocument.Entry)scalar).c + ":", MinWidth = 250, Margin = new Thickness(4, 1, 4, 1), VerticalAlignment = VerticalAlignment.Center }, value));
			}
			else if (entry is ClangFormatSettingsDocument.Entry.Mapping block)
			{
				_Settings.Children.Add(new TextBlock { Text = indent + block.c + ":", Margin = new Thickness(4, 1, 4, 1) });
				foreach (var child in block.b ?? new ClangFormatSettingsDocument.Entry[0])
					AddRows(child, indent + "    ");
			}
		}

		/// <summary>
		/// Sets a top-level setting, adding it when the file does not have it yet.
		/// </summary>
		void SetValue(string key, string value)
		{
			var document = Controller.GetConfigurationObjectForSaving();
			var entry = document.c.OfType<ClangFormatSettingsDocument.Entry.Scalar>().FirstOrDefault(e => ((ClangFormatSettingsDocument.Entry)e).c == key);
			if (entry == null)
				document.c.Add(new ClangFormatSettingsDocument.Entry.Scalar(key, value));
			else if (entry.c == value)
				return;
			else
				entry.c = value;
			Controller.AttachConfigurationObject(document);
			Controller.OnSettingChanged();
		}

		void AddSetting()
		{
			string key = _NewKey.Text.Trim();
			if (key == "")
				return;
			SetValue(key, _NewValue.Text.Trim());
			_NewKey.Text = _NewValue.Text = "";
		}
	}
}
