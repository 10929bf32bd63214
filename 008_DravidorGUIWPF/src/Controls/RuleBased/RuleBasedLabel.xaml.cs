/*
 * Shows a text in the txt element, taken from Text, or from the active rule's Text when Text is
 * null. The rule arrives through img_ActiveMappingChanged, which caches it and refreshes the
 * display, while a change to Text refreshes it through OnPropertyChanged. Rules is the content
 * property, so rules can be written as the control's XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	[ContentProperty("Rules")]
	public partial class RuleBasedLabel : UserControl
	{
		#region Fields

		/// <summary>
		/// Defaults to a 5-unit gap on the right side and none elsewhere.
		/// </summary>
		public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register("ImageMargin", typeof(Thickness), typeof(RuleBasedLabel), new PropertyMetadata(new Thickness(0, 0, 5, 0)));
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize", typeof(double), typeof(RuleBasedLabel), new PropertyMetadata(16.0));

		#endregion Fields

		#region Constructors

		public RuleBasedLabel()
		{
			InitializeComponent();
		}

		#endregion Constructors

		#region Properties

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(RuleBasedLabel), new PropertyMetadata(null));
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RuleBasedLabel), new PropertyMetadata(null));
		public static readonly DependencyProperty RulesProperty = DependencyProperty.Register("Rules", typeof(IPresentationRuleCollection), typeof(RuleBasedLabel), new PropertyMetadata(null));

		public object Value
		{
			get { return GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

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

		public IPresentationRuleCollection Rules
		{
			get
			{
				return (IPresentationRuleCollection)GetValue(RulesProperty);
			}
			set
			{
				SetValue(RulesProperty, value);
			}
		}


		/// <summary>
		/// Last rule reported by the event; null until the first report.
		/// </summary>
		PresentationRule _ActiveMapping;

		private void img_ActiveMappingChanged(object sender, ActiveMappingChangedEventArgs e)
		{
			_ActiveMapping = e.ActiveMapping;
			UpdateText();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == TextProperty)
				UpdateText();
		}

		private void UpdateText()
		{
			// Only null falls through: an empty Text stays empty and hides the rule's text, while
			// a null Text shows the rule's text or nothing.
			txt.Text = Text ?? _ActiveMapping?.Text;
		}

		public Thickness ImageMargin
		{
			get
			{
				return (Thickness)GetValue(ImageMarginProperty);
			}
			set
			{
				SetValue(ImageMarginProperty, value);
			}
		}

		public double ImageSize
		{
			get
			{
				return (double)GetValue(ImageSizeProperty);
			}
			set
			{
				SetValue(ImageSizeProperty, value);
			}
		}

		#endregion Properties
	}
}
