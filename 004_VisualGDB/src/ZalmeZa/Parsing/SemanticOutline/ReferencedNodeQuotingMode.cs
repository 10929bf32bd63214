using System.Xml.Serialization;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// How much of a referenced outline node is quoted: Brief gives its declaration only, Full its
	/// whole text with the extras its parameters name.
	/// </summary>
	[XmlInclude(typeof(Brief))]
	[XmlInclude(typeof(Full))]
	public abstract class ReferencedNodeQuotingMode
	{
		public class Brief : ReferencedNodeQuotingMode
		{
		}

		public class Full : ReferencedNodeQuotingMode
		{
			public FullQuotingModeParameters Parameters;
		}

		/// <summary>
		/// The mode that quotes at least what either does: Full over Brief over none; two Full
		/// modes take in the extras of both.
		/// </summary>
		public static ReferencedNodeQuotingMode Max(ReferencedNodeQuotingMode a, ReferencedNodeQuotingMode b)
		{
			if (a is Full fa && b is Full fb)
			{
				return new Full
				{
					Parameters = new FullQuotingModeParameters
					{
						IncludeImportStatements = fa.Parameters.IncludeImportStatements || fb.Parameters.IncludeImportStatements,
						IncludeCondensedSiblings = fa.Parameters.IncludeCondensedSiblings || fb.Parameters.IncludeCondensedSiblings,
					}
				};
			}
			if (a is Full || b == null)
				return a;
			if (b is Full || a == null)
				return b;
			return a;
		}
	}
}
