/*
 * A RadioButton that carries text, an image, an image size and an IsRecommended flag as styled
 * properties. Suffix is a plain field, so it announces its changes through INotifyPropertyChanged
 * instead of the property system. OnPropertyChanged sets Suffix whenever IsRecommended changes. On
 * runtimes whose major version is below 4, it also restores an IsChecked binding that a local
 * value has replaced.
 */
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    //Yes, an extra label could to the trick, but it's better to simplify the styling in the most straightforward way
    public partial class RadioButtonWithImage : RadioButton, INotifyPropertyChanged
    {
        public static readonly StyledProperty<string> TextProperty = PortablePropertyFactory<string>.Register<RadioButtonWithImage>("Text");
        public string Text { get => TextProperty.GetValue(this); set => TextProperty.SetValue(this, value); }

        /// <summary>
        /// Every set raises PropertyChanged, even when the new value equals the old one.
        /// </summary>
        string _Suffix;
        public string Suffix
        {
            get => _Suffix;
            set
            {
                _Suffix = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Suffix)));
            }
        }

        public static readonly StyledProperty<bool> IsRecommendedProperty = PortablePropertyFactory<bool>.Register<RadioButtonWithImage>("IsRecommended");
        public bool IsRecommended { get => IsRecommendedProperty.GetValue(this); set => IsRecommendedProperty.SetValue(this, value); }

        public static readonly StyledProperty<System.Windows.Media.ImageSource> ImageProperty = PortablePropertyFactory<System.Windows.Media.ImageSource>.Register<RadioButtonWithImage>("Image");
        public System.Windows.Media.ImageSource Image { get => ImageProperty.GetValue(this); set => ImageProperty.SetValue(this, value);}

        /// <summary>
        /// The image size defaults to 32 when it is not set.
        /// </summary>
        public static readonly StyledProperty<int> ImageSizeProperty = PortablePropertyFactory<int>.Register<RadioButtonWithImage>("ImageSize", 32);
        public int ImageSize { get => ImageSizeProperty.GetValue(this); set => ImageSizeProperty.SetValue(this, value); }

        public RadioButtonWithImage()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is computed once from the running CLR version. On CLR 2, which .NET 3.5 runs on,
        /// Major is 2 and the workaround is active; on CLR 4 it is skipped.
        /// </summary>
        static bool NeedsVersionWorkaround = Environment.Version.Major < 4;
        /// <summary>
        /// This holds the IsChecked binding captured at the previous IsChecked change. It is used
        /// to rebind the property after a later change has left it unbound.
        /// </summary>
        ParsedBinding _IsCheckedBinding;
        bool _BindingFixInProgress;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The flag stops re-entry, since Set and SetBinding below change IsChecked
            // again.
            if (NeedsVersionWorkaround && e.Property == IsCheckedProperty && !_BindingFixInProgress)
            {
                //Handle .NET 3.5-specific problems
                try
                {
                    _BindingFixInProgress = true;
                    // A null expression means IsChecked currently has no binding, for example
                    // after a local assignment replaced it.
                    var expr = this.GetBindingExpression(IsCheckedProperty);
                    // Trace: the first change while bound stores a snapshot of the binding
                    // expression. A later change with no binding but a valid snapshot pushes the
                    // new value into the snapshot and rebinds. Any other case stores a fresh
                    // snapshot of the current expression.
                    if (_IsCheckedBinding?.IsValid == true && expr == null)
                    {
                        //Value must be the same before we make it a binding
                        _IsCheckedBinding.Set(e.NewValue);
                        // The binding is rebuilt from the ParentBinding of the saved expression,
                        // so the original source and settings are reused.
                        SetBinding(IsCheckedProperty, _IsCheckedBinding.Expression.ParentBinding);
                        return;
                    }
                    else
                        _IsCheckedBinding = new ParsedBinding(expr, null);
                }
                finally
                {
                    // Clearing the flag in finally means an exception cannot leave it set, which
                    // would disable the workaround for the rest of this instance's life.
                    _BindingFixInProgress = false;
                }
            }

            // The suffix becomes " (recommended)" when the flag is true and null when it is false,
            // and it is recomputed on every IsRecommended change.
            if (IsRecommendedProperty.MatchesProperty(e.Property))
                Suffix = IsRecommended ? " (recommended)" : null;
        }
    }
}
