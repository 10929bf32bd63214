public partial class ConstantFormatter
{
	public abstract partial class ConstantKind
	{
		public partial class DoubleConstant : NumericConstant
		{
			public override double DoubleValue
			{
				get { return value; }
			}

			public override string Text
			{
				// Uses the parameterless ToString, which follows the current culture, so 1.5 may
				// print as "1,5".
				get { return value.ToString(); }
			}

			public DoubleConstant()
			{
			}
		}
	}
}
