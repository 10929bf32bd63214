/*
 * Code-behind for a user control that registers Value, Text, Rules, ImageMargin (default 0,0,5,0)
 * and ImageSize (default 16) as styled properties. The text shown in txt is the Text property, or,
 * when that is null, the Text of the latest PresentationRule passed to img_ActiveMappingChanged.
 * Either a Text change or a new mapping recomputes it.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// Interaction logic for RuleBasedLabel.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(Rules))]
    public partial class RuleBasedLabel : UserControl
    {
        public static readonly StyledProperty<object> ValueProperty = PortablePropertyFactory<object>.Register<RuleBasedLabel>(nameof(Value));
        public static readonly StyledProperty<string> TextProperty = PortablePropertyFactory<string>.Register<RuleBasedLabel>(nameof(Text));
        public static readonly StyledProperty<IPresentationRuleCollection> RulesProperty = PortablePropertyFactory<IPresentationRuleCollection>.Register<RuleBasedLabel>(nameof(Rules));
        public static readonly StyledProperty<Thickness> ImageMarginProperty = PortablePropertyFactory<Thickness>.Register<RuleBasedLabel>(nameof(ImageMargin), new Thickness(0, 0, 5, 0));
        public static readonly StyledProperty<double> ImageSizeProperty = PortablePropertyFactory<double>.Register<RuleBasedLabel>(nameof(ImageSize), 16.0);


        public RuleBasedLabel()
        {
            InitializeComponent();
        }

        public object Value
        {
            get { return ValueProperty.GetValue(this); }
            set { ValueProperty.SetValue(this, value); }
        }

        public string Text
        {
            get { return TextProperty.GetValue(this); }
            set { TextProperty.SetValue(this, value); }
        }

        public IPresentationRuleCollection Rules
        {
            get { return RulesProperty.GetValue(this); }
            set { RulesProperty.SetValue(this, value); }
        }

        private void img_ActiveMappingChanged(object sender, ActiveMappingChangedEventArgs e)
        {
            // Stored so that a later change of Text back to null can fall back to this rule's
            // text.
            _ActiveMapping = e.ActiveMapping;
            UpdateText();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Runs after base handling; Value and Rules changes trigger nothing here.
            if(TextProperty.MatchesProperty(e.Property))
                UpdateText();
        }

        private void UpdateText()
        {
            // An empty Text is not null and so hides the rule text; before any mapping arrives,
            // the fallback is null.
            txt.Text = Text ?? _ActiveMapping?.Text;
        }

        PresentationRule _ActiveMapping;

        public Thickness ImageMargin
        {
            get { return ImageMarginProperty.GetValue(this); }
            set { ImageMarginProperty.SetValue(this, value); }
        }

        public double ImageSize
        {
            get { return ImageSizeProperty.GetValue(this); }
            set { ImageSizeProperty.SetValue(this, value); }
        }
    }
}
