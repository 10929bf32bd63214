namespace BSPEngine
{
    /// <summary>
    /// A sample project of the device vendor's own SDK that a BSP lists beside its own samples:
    /// its name and the frameworks and property values (its own and the device's) it is built with.
    /// </summary>
    public class VendorSample
    {
        public string UserFriendlyName;
        public VendorSampleConfiguration Configuration;

        public override string ToString() => UserFriendlyName;
    }
}
