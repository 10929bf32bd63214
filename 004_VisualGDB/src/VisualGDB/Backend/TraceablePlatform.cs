using System.Collections.Generic;

namespace VisualGDB.Backend
{
	/// <summary>
	/// A CPU that tracepoints can be set on: its ELF machine ID and its register lists (the DWARF
	/// register numbering, the registers that hold function arguments and those that frames are
	/// based on).
	/// </summary>
	public class TraceablePlatform
	{
		public int ELFMachineID;
		public string DWARFRegisters;
		public string FunctionArgumentRegisters;
		public string FrameRelatedRegisters;
		/// <summary>
		/// The GNU target IDs of the embedded toolchains that build for this CPU.
		/// </summary>
		public string[] EmbeddedTargets;

		/// <summary>
		/// Expands a register list such as "r0-r3,sp,lr" into one name per register ("r0", "r1",
		/// "r2", "r3", "sp", "lr"); null for a null list.
		/// </summary>
		public static string[] ExpandRegisterList(string list)
		{
			if (list == null)
				return null;
			var result = new List<string>();
			foreach (var rawItem in list.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
			{
				var item = rawItem.Trim();
				int dash = item.IndexOf('-');
				if (dash > 0 && TrySplitName(item.Substring(0, dash), out var prefix, out int first) && TrySplitName(item.Substring(dash + 1), out var lastPrefix, out int last) && (lastPrefix == "" || lastPrefix == prefix))
				{
					for (int i = first; i <= last; i++)
						result.Add(prefix + i);
				}
				else
					result.Add(item);
			}
			return result.ToArray();
		}

		static bool TrySplitName(string name, out string prefix, out int number)
		{
			int digits = name.Length;
			while (digits > 0 && char.IsDigit(name[digits - 1]))
				digits--;
			prefix = name.Substring(0, digits);
			return int.TryParse(name.Substring(digits), out number);
		}
	}
}
