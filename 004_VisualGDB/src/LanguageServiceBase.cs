/// <summary>
/// Base of the objects that live on a service node of the object tree (tool window models,
/// documents, language services): their node is the one they are made on.
/// </summary>
public abstract class LanguageServiceBase : ILineProvider
{
	protected LanguageServiceBase(ServiceContainer node)
	{
		SystematicNode = node;
	}

	public DocumentHost SystematicNode { get; }
}
