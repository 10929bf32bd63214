using System.Collections.Generic;

public partial class ProjectModel2
{
	/// <summary>
	/// What an edit did to a target's source groups.
	/// </summary>
	public enum ModificationType
	{
		AddedFiles,
		RemovedFiles,
		CreatedGroup,
		RenamedGroup,
	}

	/// <summary>
	/// An edit of a target's source groups that the build has not reported back yet: files added
	/// to or removed from a group (Group is its full name), a group created under Group or Group
	/// renamed (NewName).
	/// </summary>
	public class Modification
	{
		public readonly ModificationType Type;
		public readonly string Group;
		public string[] Files;
		public string NewName;

		public Modification(ModificationType type, string group)
		{
			Type = type;
			Group = group;
		}
	}

	/// <summary>
	/// The source-group edits of a target, in the order they were made.
	/// </summary>
	public class ModificationList
	{
		public readonly List<Modification> Items = new List<Modification>();
	}
}
