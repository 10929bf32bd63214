namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// A toolchain as the program lists it: what identifies it and how it is shown. An evaluated
	/// toolchain (<see cref="ToolchainInfo"/>) keeps it as its identity.
	/// </summary>
	public abstract class FullToolchainInfo : ISelectableToolchain
	{
		public abstract string UniqueID { get; }
		public abstract string Name { get; }
		public abstract bool IsDeletable { get; }
		public abstract ToolchainIconType Icon { get; }
		public abstract string DetailLine { get; }
		public abstract string UserFriendlyTarget { get; }

		public override string ToString() => Name ?? UniqueID;
	}
}
