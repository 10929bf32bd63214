/*
 * Handles a text value in a comparison: it converts itself to a text result, checks it against
 * another result and records differences. Compare returns false only when the other result is not
 * text; a text mismatch still returns true after it adds a difference.
 */
using System.Collections.Generic;

internal partial class ValueComparison
{
	private abstract partial class ComparisonEntry
	{
		public partial class TextComparisonEntry : ComparisonEntry
		{
			public override int Priority => dna;

			public override string ToString() => i + ": " + this.d;

			public override qu2.c ToResult()
			{
				qu2.c.brm result = new qu2.c.brm();
				((qu2.c)result).b = i;
				result.a = this.d;
				return result;
			}

			public override bool Compare(qu2.c other, List<ValueComparison.j> differences)
			{
				if (other is qu2.c.brm text)
				{
					if (text.a == this.d)
						return true;

					differences.Add(new ValueComparison.j { b = dna, a = ValueComparison.d.d, c = base.d + i + ": " + text.a + this.e });
					return true;
				}

				return false;
			}

			public override void ReportMissing(List<ValueComparison.j> differences)
			{
				// A missing entry is recorded with only its priority and kind, and no message.
				differences.Add(new ValueComparison.j { b = dna, a = ValueComparison.d.a });
			}
		}
	}
}
