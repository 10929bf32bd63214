/// <summary>
/// Pairs a display name with a longer description text.
/// </summary>
public interface IDisplayInfo
{
	string DisplayName { get; }
	string Description { get; }
}
