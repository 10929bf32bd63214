/*
 * Read-only view of a compiled trace program: counts, data bytes and base address.
 */
namespace BSPEngine.Tracing
{
    public interface ICompiledTraceProgram
    {
        uint TracedArgumentCount { get; }
        uint TraceRegisterCount { get; }
        byte[] Data { get; }

        ulong BaseAddress { get; }
    }
}
