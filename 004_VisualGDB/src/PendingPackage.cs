/// <summary>
/// A package of a project that is still being fetched (an SDK component that the build brings
/// in): the project tree shows it as "name (loading...)" until its contents arrive.
/// </summary>
internal class PendingPackage : IIdentifiable
{
	public string UniqueID { get; set; }

	public string Name { get; set; }
}
