using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Splits a frame's registers into the groups that the IDE's Registers window shows.
/// </summary>
public static class VariableScopes
{
	/// <summary>
	/// One group: its title and its registers in GDB's order.
	/// </summary>
	public class VariableScope
	{
		public readonly string Title;
		public readonly List<VariableItem> Items = new List<VariableItem>();

		public VariableScope(string title)
		{
			Title = title;
		}

		public class VariableItem
		{
			public readonly string Name;
			public readonly string Value;

			public VariableItem(string name, string value)
			{
				Name = name;
				Value = value;
			}
		}
	}

	/// <summary>
	/// Each section takes the registers it names, in the order of the list; the registers that no
	/// section names form a last group, "Other". Without sections every register is in one group,
	/// "CPU". Empty groups are left out.
	/// </summary>
	public static List<VariableScope> SplitLocalsBySection(EvaluationResult registers, IDictionary<string, string[]> sections)
	{
		var result = new List<VariableScope>();
		var list = registers?.Expression ?? new List<KeyValuePair<string, string>>();
		var placed = new HashSet<string>();

		foreach (var section in sections ?? new Dictionary<string, string[]>())
		{
			var names = new HashSet<string>(section.Value ?? new string[0]);
			var scope = new VariableScope(section.Key);
			foreach (var register in list.Where(r => names.Contains(r.Key)))
			{
				scope.Items.Add(new VariableScope.VariableItem(register.Key, register.Value));
				placed.Add(register.Key);
			}
			if (scope.Items.Count > 0)
				result.Add(scope);
		}

		var rest = new VariableScope(sections == null ? "CPU" : "Other");
		foreach (var register in list.Where(r => !placed.Contains(r.Key)))
			rest.Items.Add(new VariableScope.VariableItem(register.Key, register.Value));
		if (rest.Items.Count > 0)
			result.Add(rest);
		return result;
	}
}
