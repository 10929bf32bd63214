/// <summary>
/// Holds a fixed plugin GUID and a constant 16-byte array as static fields.
/// </summary>
internal class PluginGuids {
    public PluginGuids() {
    }
    public static System.Guid PluginId = new System.Guid("7D02743D-62BE-4136-BF89-DA9973BC58A1");
}
internal class ByteBlobs {
    public ByteBlobs() {
    }
    public static readonly byte[] DataBlob = new byte[]{61, 116, 2, 125, 190, 98, 54, 65, 191, 137, 218, 153, 115, 188, 88, 161};
}
