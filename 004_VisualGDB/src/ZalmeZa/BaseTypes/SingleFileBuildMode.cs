/*
 * Three single-file build modes; Compile is 0, so an unset field holds it.
 */
namespace ZalmeZa.BaseTypes
{
	public enum SingleFileBuildMode
	{
		Compile,
		Preprocess,
		Assemble
	}
}
