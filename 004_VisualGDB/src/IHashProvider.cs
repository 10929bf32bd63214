/// <summary>
/// Turns strings into the numbers that a written schema stores in their place.
/// </summary>
public interface IHashProvider
{
	int ComputeHash(string value);
}
