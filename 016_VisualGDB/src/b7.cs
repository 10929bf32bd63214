/// <summary>
/// The core's slot that the add-in's constructor fills by reflection at its start (the field a of
/// the class named b7 in the core's assembly, set to the name of the runtime's type class). It
/// has no other member: nothing in the parts reads it back.
/// </summary>
internal static class b7
{
	private static string a;
}
