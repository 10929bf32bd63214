/*
 * Display data for a symbol: brief and full names formatted from one fully qualified name, its
 * icon, and a short string for its kind.
 */
using MeldeTia;
using VisualGDB.Backend;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class SymbolInfo
	{
		public SymbolInfo(string fqn, GlobalSymbolIcon icon, GlobalSymbolKind dtt)
		{
			BriefName = SymbolNameFormatter.Format(fqn, SymbolNameFormat.Brief);
			FullName = SymbolNameFormatter.Format(fqn, SymbolNameFormat.Full);
			Icon = icon;
			// Type stays null when the kind is the enum's default value.
			if (dtt != default(GlobalSymbolKind))
				Type = SymbolTypeFormatter.ToShortString(dtt);
		}

		public string BriefName { get; }
		public string FullName { get; }
		public string Type { get; }
		public GlobalSymbolIcon Icon { get; }
	}
}
