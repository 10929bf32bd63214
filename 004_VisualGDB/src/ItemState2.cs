/// <summary>
/// Three item states, with Default as the zero value a fresh field gets.
/// </summary>
public enum ItemState2
{
	Default = 0,
	Pending = 1,
	Complete = 2,
}
