/// <summary>
/// One reference kind as the code explorer lists it under a symbol: the kind, for either an
/// instantiated or a non-instantiated symbol (see ReferenceKind.GetVariants).
/// </summary>
public class ExplorerSymbol
{
	public readonly ReferenceKind Type;
	public readonly bool IsInstantiated;

	public ExplorerSymbol(ReferenceKind type, bool isInstantiated)
	{
		Type = type;
		IsInstantiated = isInstantiated;
	}
}
