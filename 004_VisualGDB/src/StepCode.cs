/// <summary>
/// The type of an ELF symbol, from the low four bits of its info byte. Values skip 7 to 9, 11
/// and 14, so casting an arbitrary int can produce an undeclared code.
/// </summary>
public enum StepCode
{
	ValueZero = 0,
	ValueOne = 1,
	ValueTwo = 2,
	ValueThree = 3,
	ValueFour = 4,
	ValueFive = 5,
	ValueSix = 6,
	ValueTen = 10,
	/// <summary>
	/// ValueTenAlt shares the value 10 with ValueTen, so parsing or printing 10 yields one name and
	/// a switch cannot have separate cases for both.
	/// </summary>
	ValueTenAlt = 10,
	ValueTwelve = 12,
	ValueThirteen = 13,
	ValueFifteen = 15
}
