/*
 * Holds three base directory paths: general, test framework and EFP.
 */
namespace BSPEngine
{
    public struct SystemDirectories
    {
        public string Base;
        public string TestFWBase;
        public string EFPBase;
    }
}
