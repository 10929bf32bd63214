/*
 * Read-only interface describing a patchable memory: its aliases, banks, RAM layout, patcher
 * module, breakpoint bytes, erased value and registers to preserve.
 */
namespace BSPEngine
{
    public interface IPatchableFLASHMemory
	{
        FLASHAlias[] Aliases { get; }
		PatcherModuleInfo PatcherModule { get; }
        RAMLayout RAMLayout { get; }
        FLASHAlias PrimaryRegion { get; }
        IFLASHBank[] Banks { get; }
        byte[] BreakpointInstruction { get; }
        uint ValueAfterErasing { get; }
        PreservedRegister[] RegistersToPreserve { get; }
        string UserFriendlyName { get; }
    }
}
