using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ZalmeZa.RegularExpressions
{
	/// <summary>
	/// A saved set of line-parsing rules: the schemas the rules refer to, and the rules themselves,
	/// grouped in folders and fixed sets.
	/// </summary>
	public class RegularExpressionSheet
	{
		public RegularExpressionSchema[] Schemas;
		public Item[] Items;

		[XmlInclude(typeof(RuleGroup)), XmlInclude(typeof(FixedRuleSet)), XmlInclude(typeof(Rule))]
		public abstract class Item
		{
			public string Name;
		}

		public class RuleGroup : Item
		{
			public Item[] Children;
		}

		/// <summary>
		/// Rules that together parse one fixed layout; each rule's SchemaID starts with the layout
		/// name and a dot.
		/// </summary>
		public class FixedRuleSet : Item
		{
			public string FixedLayout;
			public string[] TestLines;
			public Rule[] Rules;
			public bool IsEnabled = true;
		}

		public class Rule : Item
		{
			public string SchemaID;
			public string RegularExpression;
			public string[] TestLines;
			public bool IsEnabled = true;
			public FieldMapping[] Mappings;

			public Regex CreateRegex() => new Regex(RegularExpression);

			public Rule ShallowClone() => (Rule)MemberwiseClone();
		}

		/// <summary>
		/// Stores capture group GroupIndex (1-based) into the schema field named Field.
		/// </summary>
		public class FieldMapping
		{
			public string Field;
			public int GroupIndex;
		}
	}
}
