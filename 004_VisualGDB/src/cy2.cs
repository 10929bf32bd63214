/// <summary>
/// A project whose settings can be saved to its settings file: the CMake project stores its
/// item and per-target settings into its mode settings first.
/// </summary>
internal interface cy2
{
	void s1(string fileName, bool flag);
}
