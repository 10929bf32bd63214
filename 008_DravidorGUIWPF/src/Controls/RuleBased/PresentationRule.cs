/*
 * Holds the data that maps a value to its display: a rule's Text, Image and optional Animation,
 * found by its Value string. EnumRuleCollection returns the first rule whose Value equals the
 * key's ToString result, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.RuleBased
{
	public class PresentationRule
	{
		#region Properties

		public string Value { get; set; }
		public string Text { get; set; }
		public ImageSource Image { get; set; }
		public AnimatedImageCollection Animation { get; set; }

		#endregion Properties
	}

	public class EnumRuleCollection : List<PresentationRule>, IPresentationRuleCollection
	{
		#region Properties

		public Type EnumType { get; set; }

		#endregion Properties

		#region Methods

		public PresentationRule LookupRule(object key)
		{
			// A null key and a null Value both become empty, so a null key matches a rule with no
			// Value; the comparison is ordinal and case-sensitive.
			string name = key?.ToString() ?? "";
			return this.FirstOrDefault(x => (x.Value ?? "") == name);
		}

		#endregion Methods
	}

	public class AnimatedImageCollection
	{
		#region Properties

		public int Interval { get; set; }
		public List<ImageSource> Images { get; set; } = new List<ImageSource>();

		#endregion Properties
	}
}
