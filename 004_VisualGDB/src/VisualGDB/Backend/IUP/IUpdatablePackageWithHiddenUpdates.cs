namespace VisualGDB.Backend.IUP
{
	/// <summary>
	/// A package item that offers an update the user may have chosen to hide.
	/// </summary>
	public interface IUpdatablePackageWithHiddenUpdates
	{
		string UpdateVersion { get; }

		bool IsHiddenUpdate { get; }
	}
}
