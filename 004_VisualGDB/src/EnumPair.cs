using System;

/// <summary>
/// Holds an enum value and an optional replacement that overrides it when set.
/// </summary>
public struct EnumPair
{
	public readonly Enum Primary;
	public readonly Enum Alternate;

	EnumPair(Enum Primary, Enum Alternate = null)
	{
		this.Primary = Primary;
		this.Alternate = Alternate;
	}

	public static EnumPair Create<Ty>(Ty Primary, Ty Alternate) where Ty : Enum
	{
		// An alternate equal to the enum's default (zero) value counts as absent, so Effective
		// falls back to Primary.
		if (Alternate.Equals(default(Ty)))
			return new EnumPair(Primary, null);
		return new EnumPair(Primary, Alternate);
	}

	public Enum Effective => Alternate ?? Primary;

	/// <summary>
	/// As icon indexes (the position of the value in its image list): Index is the closed icon,
	/// GetOpenIndex the icon of an expanded folder, which is the closed one when no other is set.
	/// </summary>
	public int Index => Convert.ToInt32(Primary);

	public int GetOpenIndex() => Convert.ToInt32(Effective);

	public static EnumPair FromEnum(Enum Value)
	{
		return new EnumPair(Value, null);
	}
}
