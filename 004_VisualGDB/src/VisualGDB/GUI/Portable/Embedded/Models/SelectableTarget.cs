namespace VisualGDB.GUI.Portable.Embedded.Models
{
	/// <summary>
	/// One entry of a target list (<see cref="ITargetListSource"/>) on the toolchain and platform
	/// page; the list shows each entry by its board name.
	/// </summary>
	public abstract class SelectableTarget
	{
		public abstract string BoardName { get; }

		public override string ToString() => BoardName;
	}
}
