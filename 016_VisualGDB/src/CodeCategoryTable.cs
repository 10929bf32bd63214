/// <summary>
/// A fixed lookup table of 33 entries, each pairing a CommandGroup value (cast from an integer)
/// with one VisibilityScope member. The integers rise strictly from 4138 to 4456 with gaps and no
/// repeats, so each CommandGroup value appears once. Four scope members are used across the table,
/// and long runs of neighbouring values share one scope. Nothing here reads the table; it only
/// builds it once when the class is first used.
/// </summary>
internal static class CodeCategoryTable
{
	/// <summary>
	/// The array reference is readonly, but its elements are not. The order is the ascending order
	/// of the cast integers, so a code that falls in a gap (for example 4139 or 4454) has no entry.
	/// </summary>
	public static readonly CommandDescriptor[] Entries = new CommandDescriptor[]
	{
		new CommandDescriptor((CommandGroup)4138, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4141, VisibilityScope.e),
		new CommandDescriptor((CommandGroup)4153, VisibilityScope.e),
		new CommandDescriptor((CommandGroup)4154, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4155, VisibilityScope.g),
		new CommandDescriptor((CommandGroup)4162, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4163, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4164, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4165, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4167, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4170, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4171, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4176, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4177, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4178, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4179, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4180, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4181, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4182, VisibilityScope.d),
		new CommandDescriptor((CommandGroup)4442, VisibilityScope.b),
		new CommandDescriptor((CommandGroup)4443, VisibilityScope.b),
		new CommandDescriptor((CommandGroup)4444, VisibilityScope.b),
		new CommandDescriptor((CommandGroup)4445, VisibilityScope.g),
		new CommandDescriptor((CommandGroup)4446, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4447, VisibilityScope.e),
		new CommandDescriptor((CommandGroup)4448, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4449, VisibilityScope.b),
		new CommandDescriptor((CommandGroup)4450, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4451, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4452, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4453, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4455, VisibilityScope.a),
		new CommandDescriptor((CommandGroup)4456, VisibilityScope.a)
	};
}
