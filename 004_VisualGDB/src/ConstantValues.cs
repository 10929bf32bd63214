public partial class ConstantValues
{
	public abstract partial class ConstantValueBase
	{
		public partial class IntegerConstant : l
		{
			/// <summary>
			/// Exposes the integer value as a double, so very large integers may lose precision.
			/// </summary>
			public override double NumericValue => this.b;

			public override string Text => this.b.ToString();
		}

		public partial class FloatConstant : l
		{
			public override double RealValue => this.e;

			public override string Text => this.e.ToString();
		}

		public partial class BoolConstant : l
		{
			/// <summary>
			/// Exposes the bool as a double for numeric use.
			/// </summary>
			public override double Number => this.c;

			public override string Text => this.c.ToString();
		}
	}
}
