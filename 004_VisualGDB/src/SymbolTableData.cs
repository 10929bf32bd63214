/// <summary>
/// The symbols that the engine sees at a line of a file (ProjectCodeSense.GetDataBlock): their
/// names, kinds, files and byte ranges.
/// </summary>
public class SymbolTableData
{
	public DeclarationInfo.ParameterInfo2[] Symbols;
}
