public class PlaceholderContext
{
	public PlaceholderContext()
	{
	}
}
