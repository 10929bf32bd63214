namespace BSPEngine
{
    /// <summary>
    /// Frameworks and two property sets from a vendor sample.
    /// </summary>
    public struct VendorSampleConfiguration
    {
        public string[] Frameworks;
        public PropertyDictionary2 Configuration;
        public PropertyDictionary2 MCUConfiguration;
    }
}
