/// <summary>
/// A count with its noun for the CodeJumps texts: "1 reference", "3 references", or null for a
/// zero count when it is to be left out.
/// </summary>
internal struct CountLabel
{
	public readonly string singular;
	public readonly string plural;

	public CountLabel(string singular, string plural = null)
	{
		this.singular = singular;
		this.plural = plural;
	}

	public string Format(int count, bool omitZero = true)
	{
		if (count == 0 && omitZero)
			return null;

		string noun;
		// Zero and counts above one take the plural; when no plural is given it is the
		// singular plus "s", so 3 "base class" needs its explicit plural.
		if (count != 1)
			noun = plural ?? singular + "s";
		else
			noun = singular;
		return count.ToString() + " " + noun;
	}
}
