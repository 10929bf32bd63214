/*
 * Allocates a trace program area of a requested size.
 */
namespace BSPEngine.Tracing
{
    public interface ITraceProgramAllocator
    {
        ITraceProgramArea AllocateTraceProgram(int size);
    }
}
