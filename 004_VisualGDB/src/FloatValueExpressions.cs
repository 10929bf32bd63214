public partial class FloatValueExpressions
{
	public abstract partial class FloatValue
	{
		public partial class FloatLiteralValue : ValueBase
		{
			/// <summary>
			/// Returns the stored value with no conversion; the Literal, Field and Derived classes
			/// shown here all use the same Value and Text bodies.
			/// </summary>
			public override double Value
			{
				get { return m_value; }
			}

			public override string Text
			{
				// double.ToString() with no format uses the current culture, so 1.5 may appear as
				// "1,5" on some systems.
				get { return m_value.ToString(); }
			}

			public FloatLiteralValue()
			{
			}
		}

		public partial class FloatFieldValue : ValueBase
		{
			public override double Value
			{
				get { return m_value; }
			}

			public override string Text
			{
				get { return m_value.ToString(); }
			}

			public FloatFieldValue()
			{
			}
		}

		public partial class FloatDerivedValue : ValueBase
		{
			public override double Value
			{
				get { return m_value; }
			}

			public override string Text
			{
				get { return m_value.ToString(); }
			}

			public FloatDerivedValue()
			{
			}
		}
	}
}
