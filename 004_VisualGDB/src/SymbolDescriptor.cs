public abstract partial class SymbolDescriptor
{
	public partial class ExternSymbols : SymbolDescriptor
	{
		public class ExternSymbolNode : bvz
		{
			private readonly string _linkage;

			public ExternSymbolNode(hj3 owner, string linkage)
				: base(owner)
			{
				_linkage = linkage;
			}

			/// <summary>
			/// Declaration shows the linkage with its body elided, for example extern "C" { ... }.
			/// GetDescription leaves out the braces and does not use its format argument.
			/// </summary>
			public override azg Declaration => new azg("extern " + _linkage + " { ... }", null);

			public override string Keyword => "extern";

			public override azg GetDescription(s92.f format)
			{
				return new azg("extern " + _linkage, null);
			}
		}
	}
}
