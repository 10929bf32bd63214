/// <summary>
/// The machine (ELF e_machine code) whose relocation types ElfFile.ApplyRelocations patches.
/// </summary>
public class RelocationEngine
{
	public readonly int Machine;

	public RelocationEngine(int machine)
	{
		Machine = machine;
	}
}
