/*
 * Pairs an old language-standard year with the new year that replaces it.
 */
namespace CppEngine
{
    public struct LanguageStandardSubstitutionRule
    {
        public string OldStandardYear;
        public string NewStandardYear;
    }
}
