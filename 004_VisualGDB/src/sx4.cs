/// <summary>
/// A receiver of the changes that an editor view makes on its own (folding regions to show a
/// location, for one).
/// </summary>
public interface sx4
{
}
