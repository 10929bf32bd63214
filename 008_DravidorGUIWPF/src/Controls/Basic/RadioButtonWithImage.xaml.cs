/*
 * Builds a RadioButton with extra text, image, image size and an IsRecommended flag, its visuals
 * coming from the XAML part loaded by InitializeComponent. Suffix is an ordinary property that
 * raises PropertyChanged and is set whenever IsRecommended changes. On runtimes whose major
 * version is below 4, OnPropertyChanged also keeps a ParsedBinding of the IsChecked binding and
 * re-applies it when the binding has been detached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using System.ComponentModel;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	[Obfuscation(Exclude = true)]
	public partial class RadioButtonWithImage : System.Windows.Controls.RadioButton, INotifyPropertyChanged
	{
		#region Fields

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RadioButtonWithImage), new PropertyMetadata(""));
		public static readonly DependencyProperty IsRecommendedProperty = DependencyProperty.Register("IsRecommended", typeof(bool), typeof(RadioButtonWithImage), new PropertyMetadata(false));
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(RadioButtonWithImage), new PropertyMetadata(null));
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize", typeof(int), typeof(RadioButtonWithImage), new PropertyMetadata(32));

		private string _Suffix;
		private ParsedBinding _IsCheckedBinding;
		/// <summary>
		/// Guards against re-entry: SetBinding below can change IsChecked again, which calls
		/// OnPropertyChanged while the first call is still running.
		/// </summary>
		private bool _BindingFixInProgress;
		/// <summary>
		/// Static, so it is computed once per process from the running CLR version.
		/// </summary>
		private static bool NeedsVersionWorkaround = Environment.Version.Major < 4;
		#endregion Fields

		public RadioButtonWithImage()
		{
			InitializeComponent();
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
		}

		#region Properties

		public string Text
		{
			get
			{
				return (string)GetValue(TextProperty);
			}
			set
			{
				SetValue(TextProperty, value);
			}
		}

		public string Suffix
		{
			get { return _Suffix; }
			set
			{
				_Suffix = value;
				// PropertyChanged is raised on every assignment, even when the value is the same.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Suffix)));
			}
		}

		public bool IsRecommended
		{
			get
			{
				return (bool)GetValue(IsRecommendedProperty);
			}
			set
			{
				SetValue(IsRecommendedProperty, value);
			}
		}
	

		public ImageSource Image
		{
			get
			{
				return (ImageSource)GetValue(ImageProperty);
			}
			set
			{
				SetValue(ImageProperty, value);
			}
		}

		public int ImageSize
		{
			get
			{
				return (int)GetValue(ImageSizeProperty);
			}
			set
			{
				SetValue(ImageSizeProperty, value);
			}
		}

		#endregion

		

		public event PropertyChangedEventHandler PropertyChanged;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			//Bindings do not work properly under .NET 3.5 (they do not refresh when the parent layout changes after the control is loaded).
			//To fix this problem, we need to re-create them when the source changes

			if (NeedsVersionWorkaround && e.Property == IsCheckedProperty && !_BindingFixInProgress)
			{
				try
				{
					_BindingFixInProgress = true;
					var cur = GetBindingExpression(IsCheckedProperty);
					// A valid captured binding plus no current expression means the binding is no
					// longer attached, so the new value is passed to Set and the captured parent
					// binding is attached again. Otherwise the current expression, possibly null,
					// is captured for later.
					if (_IsCheckedBinding?.IsValid == true && cur == null)
					{
						_IsCheckedBinding.Set(e.NewValue);
						SetBinding(IsCheckedProperty, _IsCheckedBinding.Expression.ParentBinding);
					}
					else
						_IsCheckedBinding = new ParsedBinding(cur, null); //deferred binding
				}
				finally
				{
					_BindingFixInProgress = false;
				}
			}

			// Runs on every runtime; for example IsRecommended true gives " (recommended)" and
			// false gives null.
			if (e.Property == IsRecommendedProperty)
				Suffix = IsRecommended ? " (recommended)" : null;
		}
	}
}
