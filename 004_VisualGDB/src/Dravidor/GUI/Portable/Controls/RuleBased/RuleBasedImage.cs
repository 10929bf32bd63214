/*
 * An Image that shows the picture, tooltip text and optional animation of the PresentationRule
 * matching its Value. Rules come from the Rules property when set, otherwise from the IconLibrary
 * of a PortableGUIService located on a visibility change. A change of Value or Rules re-runs the
 * lookup, then updates Source and ToolTip, and Visibility when CollapseWhenEmpty is on. It also
 * rebuilds the animation timer and raises ActiveMappingChanged. An animated rule only advances
 * frames on timer ticks while the control is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Tools;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    [ContentProperty(nameof(Rules))]
    public class RuleBasedImage : Image
    {
        public static readonly StyledProperty<IPresentationRuleCollection> RulesProperty = PortablePropertyFactory<IPresentationRuleCollection>.Register<RuleBasedImage>(nameof(Rules));

        bool _CollapseWhenEmpty;

        public static readonly StyledProperty<object> ValueProperty = PortablePropertyFactory<object>.Register<RuleBasedImage>(nameof(Value));

        /// <summary>
        /// Specifies an implicit lookup table that applies unless the Rules property is set.
        /// </summary>
        IPresentationRuleCollection _ImplicitRules;
        Type _ImplicitRuleKey;

        public IPresentationRuleCollection Rules
        {
            get { return RulesProperty.GetValue(this); }
            set { RulesProperty.SetValue(this, value); }
        }

        /// <summary>
        /// When set to true, the control will be visible only if there is a mapping rule of non-null Image
        /// </summary>
        public bool CollapseWhenEmpty
        {
            get { return _CollapseWhenEmpty; }
            set
            {
                _CollapseWhenEmpty = value;
                UpdateSource();
            }
        }

        public object Value
        {
            get { return ValueProperty.GetValue(this); }
            set { ValueProperty.SetValue(this, value); }
        }

        PresentationRule _ActiveMapping;

        void UpdateActiveMapping(object key)
        {
            var oldMapping = _ActiveMapping;
            var rules = _ExplicitRules;
            // Without explicit rules, a located service and a non-null key are both needed;
            // otherwise rules stays null and the mapping becomes null.
            if (rules == null && _Service != null && key != null)
            {
                var type = key.GetType();
                // Both branches end with the service's IconLibrary; a new key type re-reads it,
                // while the same type reuses the reference read before.
                if (type == _ImplicitRuleKey)
                    rules = _ImplicitRules;
                else
                {
                    _ImplicitRuleKey = type;
                    rules = _ImplicitRules = _Service.IconLibrary;
                }
            }

            _ActiveMapping = rules?.LookupRule(key);
            // Resetting to -1 makes the next UpdateSource pre-increment to frame 0, so a new
            // animation starts at its first image.
            if(oldMapping != _ActiveMapping)
                _AnimationFrame = -1;
            UpdateSource();
            UpdateTimer();

            ActiveMappingChanged?.Invoke(this, new ActiveMappingChangedEventArgs(_ActiveMapping));
        }

        public event EventHandler<ActiveMappingChangedEventArgs> ActiveMappingChanged;

        private void UpdateSource()
        {
            var animation = _ActiveMapping?.Animation;
            if(animation != null && !animation.Images.IsNullOrEmpty())
            {
                // Every call advances one frame; with 3 images the frame runs 0, 1, 2 and then
                // wraps to 0.
                if(++_AnimationFrame >= animation.Images.Count)
                    _AnimationFrame = 0;
                Source = animation.Images[_AnimationFrame];
            }
            else
                Source = _ActiveMapping?.Image;
            ToolTip = _ActiveMapping?.Text;
            if (CollapseWhenEmpty)
                Visibility = Source != null ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (ValueProperty.MatchesProperty(e.Property))
                UpdateActiveMapping(e.NewValue);
            if (e.Property == IsVisibleProperty)
                OnVisibilityChanged();
            if (RulesProperty.MatchesProperty(e.Property))
            {
                // Kept in a field so UpdateActiveMapping and OnVisibilityChanged can tell explicit
                // rules from implicit ones without reading the property.
                _ExplicitRules = e.NewValue as IPresentationRuleCollection;
                UpdateActiveMapping(Value);
            }
            base.OnPropertyChanged(e);
        }

        void OnVisibilityChanged()
        {
            _IsActuallyVisible = this.IsVisible;
            // The service is only sought without explicit rules, and the lookup repeats on later
            // visibility changes until one is found.
            if(_ExplicitRules == null)
                if(_Service == null)
                {
                    _Service = PortableGUIService.LocateOnce(this, false);
                    UpdateActiveMapping(Value);
                }
            UpdateTimer();
        }

        private void UpdateTimer()
        {
            // The old timer is disabled before being dropped, so only the timer in _Timer ticks,
            // and hiding the control stops the animation.
            if(_Timer != null)
            {
                _Timer.IsEnabled = false;
                _Timer = null;
            }
            if(_IsActuallyVisible)
                if(_ActiveMapping?.Animation != null)
                    _Timer = new PortableTimer(200, UpdateTimer_Tick);
        }

        bool _IsActuallyVisible;

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            UpdateSource();
        }

        DispatcherTimer _Timer;
        int _AnimationFrame;
        IPresentationRuleCollection _ExplicitRules;
        PortableGUIService _Service;

        static RuleBasedImage()
        {
            // Defaults the control to 16×16 unless Width or Height is set.
            WidthProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
        }
    }

    /// <summary>
    /// One mapping entry: Value is the string key compared by EnumRuleCollection, Text becomes the
    /// tooltip or label text, and Image or Animation supply the picture.
    /// </summary>
    public class PresentationRule
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public int ForcedImageSize { get; set; }

        public AnimatedImageCollection Animation { get; set; }

        public override string ToString()
        {
            return "Image=" + Image;
        }
    }

    public class EnumRuleCollection : List<PresentationRule>, IPresentationRuleCollection
    {
        public Type EnumType { get; set; }

        public PresentationRule LookupRule(object key)
        {
            // A null key and a rule with null Value both compare as the empty string, so a rule
            // without Value matches a null key; the first match in list order wins.
            string sKey = key?.ToString() ?? "";
            return this.FirstOrDefault(x => (x.Value ?? "") == sKey);            
        }
    }

    public class AnimatedImageCollection
    {
        public List<System.Windows.Media.ImageSource> Images { get; set; } = new List<System.Windows.Media.ImageSource>();
        public int Interval { get; set; }
    }

    public class ActiveMappingChangedEventArgs : EventArgs
    {
        public readonly PresentationRule ActiveMapping;

        public ActiveMappingChangedEventArgs(PresentationRule activeMapping)
        {
            ActiveMapping = activeMapping;
        }
    }
}
