/// <summary>
/// The overridable methods at a position of a file (ProjectCodeSense.GetDataBlock, read by
/// EditorContext.GetOverridableMethods; ParseRequestHandler names it
/// ParsedOverridableMethodHierarchy): the class there with its base classes (names, kinds, files
/// and byte ranges), and the virtual methods of those bases that it can override.
/// </summary>
public class SymbolTableData
{
	public DeclarationInfo.ParameterInfo2[] Symbols;
	public DeclarationInfo[] Overrides;
}
