using System.Runtime.InteropServices;

namespace LanlaLix.Logic
{
	/// <summary>
	/// Describes an optional special redirection rule for ELF boot-strap code.
	/// </summary>
	public struct ELFHook
	{
		/// <summary>
		/// Function in the original ELF that needs to be re-directed.
		/// </summary>
		public string ExistingSymbol;

		/// <summary>
		/// Name of the new symbol provided by the runtime library.
		/// </summary>
		public string NewSymbol;

		public bool Required;

		public string HookID;

		/// <summary>
		/// Optional hint to the user (e.g. documentation link) indicating what must be fixed to enable hooking this function, if it's not found.
		/// </summary>
		public string MissingSymbolHint;

		/// <summary>
		/// Copied into the redirection rule along with the hint, so a missing existing symbol is
		/// handled there.
		/// </summary>
		public bool IgnoreIfMissing;

		internal SymbolRedirection.RedirectionRule ToRedirectionRule()
		{
			// Required and HookID are not carried into the redirection rule.
			return new SymbolRedirection.RedirectionRule()	{	ExistingSymbol = ExistingSymbol, NewSymbol = NewSymbol, MissingSymbolHint = MissingSymbolHint, IgnoreIfMissing = IgnoreIfMissing	};
		}

		/// <summary>
		/// Gives "ExistingSymbol =&gt; NewSymbol", e.g. "main =&gt; rt_main".
		/// </summary>
		public override string ToString()
		{
			return ExistingSymbol + " => " + NewSymbol;
		}
	}
}
