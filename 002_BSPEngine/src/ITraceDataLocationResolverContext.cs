/*
 * Read-only context exposing a target path and an ELF platform ID.
 */
namespace BSPEngine
{
    public interface ITraceDataLocationResolverContext
    {
        string TargetPath { get; }
        int ELFPlatformID { get; }
    }
}
