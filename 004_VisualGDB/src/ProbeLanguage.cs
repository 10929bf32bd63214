/// <summary>
/// Which compiler driver a toolchain probe asks for the specs (ConfigureOptions.Language): Auto runs
/// the full detection, C and Cpp one query with "-x c" or "-x c++".
/// </summary>
internal enum ProbeLanguage
{
	Auto,
	C,
	Cpp,
}
