/*
 * Picks a DataTemplate by comparing an item's exact runtime type with a list of rules, which are
 * declared as the selector's XAML content. The first matching rule wins; otherwise the base
 * selector decides.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	public class DataTemplateRule
	{
		public string Value { get; set; }
		public Type Type { get; set; }
		public DataTemplate DataTemplate { get; set; }
	}

	public class DataTemplateRuleCollection : System.Collections.Generic.List<DataTemplateRule>
	{
	}

	[System.Windows.Markup.ContentProperty(nameof(Rules))]
	public class RuleBasedTemplateSelector : DataTemplateSelector
	{
		DataTemplateRuleCollection _Rules = new DataTemplateRuleCollection();

		public DataTemplateRuleCollection Rules
		{
			get => _Rules;
			set => _Rules = value;
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// A null item gives a null type, which matches a rule whose Type is unset; derived
			// types never match a base-type rule.
			var itemType = item?.GetType();
			foreach (var rule in _Rules.EnsureNotNull())
				if (rule.Type == itemType)
					return rule.DataTemplate;
			return base.SelectTemplate(item, container);
		}
	}
}
