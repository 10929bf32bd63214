/*
 * Named memory block with a size and address width, read from an offset into a buffer along with a
 * bool mask.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface IViewableMemoryBlock
    {
        string Name { get; }
        long Size { get; }
        int Read(long dataOffset, byte[] buffer, bool[] mask, int offset, int count);
        int AddressSizeInBytes { get; }
    }
}
