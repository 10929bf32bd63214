using System;

/// <summary>
/// Base of the objects that the host hands to plug-ins across a remoting boundary for as long as
/// the session that made them lasts: the lease never runs out, so a plug-in that holds one for a
/// long time still reaches it.
/// </summary>
public abstract class ProjectFileAssociatedMarshalByRefObject : MarshalByRefObject
{
	public override object InitializeLifetimeService()
	{
		return null;
	}
}
