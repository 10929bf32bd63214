public partial class ConstantModel
{
	public abstract partial class ConstantValue
	{
		public partial class DoubleLiteral : ConstantBase
		{
			/// <summary>
			/// Text formats with ToString() and no format provider, so the text follows the current
			/// culture, for example a comma as decimal separator.
			/// </summary>
			public override double Value
			{
				get { return a; }
			}

			public override string Text
			{
				get { return a.ToString(); }
			}
		}

		public partial class FloatLiteral : ConstantBase
		{
			public override double Value
			{
				get { return a; }
			}

			public override string Text
			{
				get { return a.ToString(); }
			}
		}

		public partial class DecimalLiteral : ConstantBase
		{
			/// <summary>
			/// Reads field b rather than a, unlike the two literals above.
			/// </summary>
			public override double Value
			{
				get { return b; }
			}

			public override string Text
			{
				get { return b.ToString(); }
			}
		}
	}
}
