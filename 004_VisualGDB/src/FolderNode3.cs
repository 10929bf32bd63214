using System;

/// <summary>
/// The item of an embedded project's tree that stands for a code model that could not be read:
/// it carries the error that stopped the query.
/// </summary>
internal class FolderNode3 : IIdentifiable
{
	public readonly Exception Error;

	public FolderNode3(Exception error)
	{
		Error = error;
	}

	public string UniqueID => "error:code model";
}
