/// <summary>
/// The colours of disassembly text; Default: the colours of the code editor.
/// </summary>
public enum DisassemblyColorScheme
{
	Default,
}
