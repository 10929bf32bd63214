/*
 * Holds one rule that maps an old language standard year string to a new one.
 */
namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public struct LanguageStandardSubstitutionRule
	{
		public string OldStandardYear;
		public string NewStandardYear;
	}
}
