/*
 * Shows an Image whose Source comes from the rule that Rules returns for Value. A change to either
 * property runs UpdateActiveMapping, which resets the frame, sets Source, restarts the timer and
 * raises ActiveMappingChanged. While the control is visible and the rule has an Animation, a
 * DispatcherTimer calls UpdateSource every 200 ms to step through its images.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public class RuleBasedImage : Image
	{
		public static readonly DependencyProperty RulesProperty = DependencyProperty.Register("Rules", typeof(IPresentationRuleCollection), typeof(RuleBasedImage), new PropertyMetadata(null));
		private bool _CollapseWhenEmpty;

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

		public bool CollapseWhenEmpty
		{
			get { return _CollapseWhenEmpty; }
			set
			{
				_CollapseWhenEmpty = value;
				UpdateSource();
			}
		}

		static RuleBasedImage()
		{
			// Gives this type a default size of 16 by 16 unless set otherwise.
			WidthProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
			HeightProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
		}

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(RuleBasedImage), new PropertyMetadata(null));

		public object Value
		{
			get { return GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		PresentationRule _ActiveMapping;
		private bool _IsVisible;
		private DispatcherTimer _Timer;
		private int _AnimationFrame;
		private IPresentationRuleCollection _Rules;

		private void UpdateActiveMapping(object key)
		{
			_ActiveMapping = _Rules?.LookupRule(key);

			// Starting at -1 makes the pre-increment in UpdateSource show frame 0 first.
			_AnimationFrame = -1;
			UpdateSource();
			UpdateTimer();

			ActiveMappingChanged?.Invoke(this, new ActiveMappingChangedEventArgs(_ActiveMapping));
		}

		public event EventHandler<ActiveMappingChangedEventArgs> ActiveMappingChanged;

		private void UpdateSource()
		{
			var anim = _ActiveMapping?.Animation;
			if (anim != null && !anim.Images.IsNullOrEmpty())
			{
				var newFrame = ++_AnimationFrame;
				// Wraps around: with three images, frame 2 increments to 3, which is reset to 0.
				if (newFrame >= anim.Images.Count)
					_AnimationFrame = newFrame = 0;
				Source = anim.Images[newFrame];
			}
			else
				Source = _ActiveMapping?.Image;

			// Visibility is only written while CollapseWhenEmpty is true; clearing the flag later
			// leaves the last value.
			if(CollapseWhenEmpty)
				Visibility = Source != null ? Visibility.Visible : Visibility.Collapsed;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.Property == ValueProperty)
				UpdateActiveMapping(e.NewValue);
			else if (e.Property == IsVisibleProperty)
			{
				if (e.NewValue is bool)
				{
					_IsVisible = (bool)e.NewValue;
					UpdateTimer();
				}
			}

			// Not chained with else: a Rules change re-runs the lookup for the current Value
			// against the new collection.
			if (e.Property == RulesProperty)
			{
				_Rules = e.NewValue as IPresentationRuleCollection;
				UpdateActiveMapping(Value);
			}
			base.OnPropertyChanged(e);
		}

		private void UpdateTimer()
		{
			// The old timer is stopped before any new one is made, so at most one ticks at a time.
			if (_Timer != null)
			{
				_Timer.IsEnabled = false;
				_Timer = null;
			}

			if (_IsVisible)
			{
				var anim = _ActiveMapping?.Animation;
				if (anim != null)
					_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, UpdateTimer_Tick, Dispatcher.CurrentDispatcher) {IsEnabled = true};
			}
		}

		private void UpdateTimer_Tick(object sender, EventArgs e)
		{
			UpdateSource();
		}
	}
}
