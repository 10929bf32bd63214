using System;

/// <summary>
/// Base of the objects that live on a service node of the object tree (tool window models,
/// documents, language services): their node is the one they are made on. Disposing the object
/// takes its node out of its owner's services, so that the name can be used again.
/// </summary>
public abstract class LanguageServiceBase : ILineProvider, IDisposable
{
	protected LanguageServiceBase(ServiceContainer node)
	{
		SystematicNode = node;
	}

	public DocumentHost SystematicNode { get; }

	public virtual void Dispose()
	{
		if (SystematicNode is ServiceContainer service)
			service.Owner?.Services.Remove(service);
	}
}
