using System;

/// <summary>
/// An entry that a project lists beside its tree (AddTreeItems: the Vitis apps that can be made the
/// startup app), named by its key and shown under its description.
/// </summary>
internal class ProjectTreeElement : IKeyedDescriptor
{
	public ProjectTreeElement(string key, string description, Enum category)
	{
		Key = key;
		Description = description;
		Category = category;
	}

	public string Key { get; }

	public Enum Category { get; }

	public string Description { get; }
}
