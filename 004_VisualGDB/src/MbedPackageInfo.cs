/// <summary>
/// An mbed library that the tree shows as "(loading...)" while its contents are not known yet.
/// </summary>
internal class MbedPackageInfo : IIdentifiable
{
	public readonly string Name;

	readonly string _UniqueID;

	public MbedPackageInfo(string name, string uniqueID)
	{
		Name = name;
		_UniqueID = uniqueID;
	}

	public string UniqueID => _UniqueID;
}
