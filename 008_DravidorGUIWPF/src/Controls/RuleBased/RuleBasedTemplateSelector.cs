/*
 * Chooses a DataTemplate by comparing each rule's Type with the item's exact runtime type; the
 * first match wins, and otherwise the base selector decides.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public class DataTemplateRule
	{
		#region Properties

		public string Value { get; set; }
		public Type Type { get; set; }
		public DataTemplate DataTemplate { get; set; }

		#endregion Properties
	}

	public class DataTemplateRuleCollection : System.Collections.Generic.List<DataTemplateRule>
	{
	}

	[ContentProperty("Rules")]
	public class RuleBasedTemplateSelector : DataTemplateSelector
	{
		private DataTemplateRuleCollection _Rules = new DataTemplateRuleCollection();

		#region Methods

		public DataTemplateRuleCollection Rules
		{
			get { return _Rules; }
			set { _Rules = value; }
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// A null item gives a null type, which matches a rule with no Type; a subclass never
			// matches a rule for its base type.
			var type = item?.GetType();
			foreach (var rule in Rules.EnsureNotNull())
				if (rule.Type == type)
					return rule.DataTemplate;
			return base.SelectTemplate(item, container);
		}

		#endregion Methods
	}
}
