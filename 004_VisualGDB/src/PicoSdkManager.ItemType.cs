static partial class PicoSdkManager
{
    /// <summary>
    /// Three kinds, with the underlying values 0, 1 and 2 in declaration order.
    /// </summary>
    public enum ItemType
    {
        SDKPackage,
        EmbeddedSDK,
        Error
    }
}
