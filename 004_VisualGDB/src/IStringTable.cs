/// <summary>
/// Gives back the strings of a read schema by the numbers stored in their place.
/// </summary>
public interface IStringTable
{
	string GetString(int index);
}
