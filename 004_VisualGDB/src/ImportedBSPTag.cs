/// <summary>
/// Marks a BSP that the user imported from another folder (registered under ImportedBSPs): its
/// registered ID and the target it was registered for.
/// </summary>
internal class ImportedBSPTag
{
	public string ID;
	public string Target;
}
