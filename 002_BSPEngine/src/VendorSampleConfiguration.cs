/*
 * Bundles framework names with two property dictionaries for sample configuration.
 */
namespace BSPEngine
{
    public struct VendorSampleConfiguration
    {
        public string[] Frameworks;
        public PropertyDictionary Configuration;
        public PropertyDictionary MCUConfiguration;
    }
}
