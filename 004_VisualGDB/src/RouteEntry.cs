/// <summary>
/// Internal pair that links a BuildTarget3 source to an IProjectDescriptor destination.
/// </summary>
internal struct RouteEntry
{
	public BuildTarget3 Source;
	public IProjectDescriptor Destination;
}
