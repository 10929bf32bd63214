/*
 * Dialog that edits a clone of a GlobalSettings object, which is bound as DataContext, and copies
 * the clone back into the caller's object only when OK is clicked. The constructor splits the
 * large-block cutoff byte count into a number and a unit, then sets _Initialized. After that, the
 * checkbox, text and list handlers rebuild the byte count. The font and color pickers use WinForms
 * dialogs. Color editing finds its target by walking a Border's binding path with reflection, and
 * a font change raises PropertyChanged for SelectedFont.
 */
using ManagedLibSSH2.Settings;

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using ZalmeZa.Terminal;
using System.Windows.Resources;
using System.Reflection;
using Control = System.Windows.Controls.Control;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using ColorWrapper = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaktionslogik für GlobalSettingsWindow.xaml
    /// </summary>
    public partial class GlobalSettingsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// _OriginalSettings is touched only in OK_Click; every edit goes to _ClonedSettings, so
        /// Cancel discards changes simply by not copying.
        /// </summary>
        GlobalSettings _OriginalSettings, _ClonedSettings;
        internal ResourceDictionary _ThemeDictionary;
        /// <summary>
        /// Stays false while the constructor fills the cutoff controls, because those assignments
        /// fire the change handlers, which would otherwise overwrite the clone with half-filled
        /// control values.
        /// </summary>
        bool _Initialized = false;
        public GlobalSettingsWindow(GlobalSettings settings)
        {
            InitializeComponent();
            _OriginalSettings = settings;
            DataContext = _ClonedSettings = settings.Clone();

            if (settings.LargeBlockCutoffPoint == 0)
                cbCutoff.IsChecked = false;
            else
            {
                cbCutoff.IsChecked = true;
                // Picks the largest unit that divides exactly: 2097152 shows "2" with unit index
                // 2, 3072 shows "3" with index 1, and 1500 shows "1500" with index 0.
                if (settings.LargeBlockCutoffPoint % (1024 * 1024) == 0)
                {
                    txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / (1024 * 1024)).ToString();
                    lbCutoffUnit.SelectedIndex = 2;
                }
                else  if (settings.LargeBlockCutoffPoint % 1024 == 0)
                {
                    txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / 1024).ToString();
                    lbCutoffUnit.SelectedIndex = 1;
                }
                else
                {
                    txtCutoffValue.Text = settings.LargeBlockCutoffPoint.ToString();
                    lbCutoffUnit.SelectedIndex = 0;
                }
            }
            _Initialized = true;
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            // Closes the modal dialog and then pushes the edited clone's values into the caller's
            // settings.
            DialogResult = true;
            _ClonedSettings.CopyValuesTo(_OriginalSettings);
        }

        void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                _ClonedSettings.DefaultDownloadDirectory = dlg.SelectedPath;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        void EditFont_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FontDialog();
            // Seeds the picker with the font currently in effect.
            dlg.Font = _ClonedSettings.ComputeEffectiveFont();
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            //try to detect a proportional font and reject it
            try
            {
                // Measures wide and narrow glyphs with typographic formatting: a monospace font
                // gives near-equal widths. Any exception in this block is swallowed and leaves the
                // font unchanged.
                using (var gfx = System.Drawing.Graphics.FromHwnd(new WindowInteropHelper(this).Handle))
                {
                    string[] chars = { "M", "|", ".", "l", "L" };
                    // The first sample is measured with typographic formatting to seed both
                    // bounds, then every sample is measured again with it.
                    float min_width = gfx.MeasureString(chars[0], dlg.Font, 32767, System.Drawing.StringFormat.GenericTypographic).Width, max_width = min_width;
                    foreach (string ch in chars)
                    {
                        var sz = gfx.MeasureString(ch, dlg.Font, 32767, System.Drawing.StringFormat.GenericTypographic);
                        min_width = Math.Min(min_width, sz.Width);
                        max_width = Math.Max(max_width, sz.Width);
                    }
                    // Widths more than one unit apart mean a proportional font, for example 10 for
                    // "M" against 4 for "|", and the clone keeps its old font.
                    if (Math.Abs(min_width - max_width) > 1)
                    {
						MessageBoxes.Error("The font you have selected is not a monospace font. The console window requires a monospace font, e.g. Courier New.");
                        return;
                    }
                }
                var fnt = dlg.Font;
                _ClonedSettings.FontSize = fnt.Size; 
                _ClonedSettings.FontName = fnt.Name;
                // Makes the binding re-read SelectedFont, since the clone's font fields changed
                // behind it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedFont)));
            }
            catch {  /* just in case we receive an exception and would rather not bail out on it*/ }
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b)
                EditColor(b);
        }
        public void EditColor(Border b)
        {
            // Works out which setting the clicked swatch shows from its Background binding path,
            // resolved against the Border's DataContext.
            var binding = b.GetBindingExpression(Border.BackgroundProperty);
            var path = binding?.ParentBinding?.Path?.Path;
            var settingsContainer = b.DataContext;
            if (path == null || settingsContainer == null)
                return;
            // For a path "A.B.C", A and then B are resolved as a property or else a field, and C
            // must be a property on the object B yields.
            var components = path.Split('.');
            for (int i = 0; i < components.Length - 1; i++)
            {
                var child = settingsContainer.GetType().GetProperty(components[i])?.GetValue(settingsContainer);
                if (child == null)
                    child = settingsContainer.GetType().GetField(components[i])?.GetValue(settingsContainer);
                if (child == null)
                    return;
                settingsContainer = child;
            }
            var property = settingsContainer.GetType().GetProperty(components.Last());
            if (property == null)
                return;
            var value = property.GetValue(settingsContainer);
            // Only ColorWrapper values open the color dialog; a setting of any other type is left
            // alone.
            if (value is ColorWrapper wcolor)
            {
                var colorDialog = new System.Windows.Forms.ColorDialog { Color = wcolor.ToWinformsColor() };
                if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                var newColor = ColorConverters.FromWinformsColor(colorDialog.Color);
                property.SetValue(settingsContainer, newColor);
                // Forces the swatch to re-read its source, because the value was written by
                // reflection rather than through the binding.
                binding.UpdateTarget();
            }
        }

        /// <summary>
        /// These three overloads adapt the checkbox, unit list and text-box events to the single
        /// method below.
        /// </summary>
        void ApplyCutoffSetting(object sender, RoutedEventArgs e) => ApplyCutoffSetting();

        void ApplyCutoffSetting(object sender, SelectionChangedEventArgs e) => ApplyCutoffSetting();

        void ApplyCutoffSetting(object sender, TextChangedEventArgs e) => ApplyCutoffSetting();

        void ApplyCutoffSetting()
        {
            if (!_Initialized)
                return;

            // Text that is not an integer parses as 0, so for example an empty box stores a cutoff
            // of 0.
            int.TryParse(txtCutoffValue.Text, out int val);

            if (cbCutoff.IsChecked != true)
            {
                // A cutoff of 0 means disabled; the constructor reads 0 back as an unchecked box.
                _ClonedSettings.LargeBlockCutoffPoint = 0;
                return;
            }

            // The unit index selects the multiplier, so "5" with index 1 stores 5120. Any other
            // index, such as -1 with no selection, leaves the stored value as it was.
            switch (lbCutoffUnit.SelectedIndex)
            {
                case 0:
                    _ClonedSettings.LargeBlockCutoffPoint = val;
                    break;
                case 1:
                    _ClonedSettings.LargeBlockCutoffPoint = val * 1024;
                    break;
                case 2:
                    _ClonedSettings.LargeBlockCutoffPoint = val * 1024 * 1024;
                    break;
            }
        }

        void EditPalette_Click(object sender, RoutedEventArgs e)
        {
            // Opens the editor on the current override, or on the PuTTY palette when there is
            // none. The result is stored on the clone only on OK, and the WinForms dialog is
            // disposed afterwards.
            using (var dlg = new PaletteEditor(_ClonedSettings.PaletteOverride ?? TerminalColors.PuTTY))
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _ClonedSettings.PaletteOverride = dlg.GetPalette();
            }
        }

        /// <summary>
        /// Bound label text, for example "Courier New, Size = 10", built from the clone's effective
        /// font.
        /// </summary>
        public string SelectedFont
        {
            get
            {
                var fnt = _ClonedSettings.ComputeEffectiveFont();
                return string.Format("{0}, Size = {1}", fnt.Name, fnt.Size);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
