using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The source_group(name [FILES ...]) statements of a CMake file, which group a target's sources
/// in the project tree, with the edits the project makes to them: create a group, rename it, and
/// add, rename or remove its files. source_group(TREE ...) statements are no named groups and are
/// left out.
/// </summary>
public class SourceGroupEditor
{
	const string Command = "source_group";
	const string FilesKeyword = "FILES";

	readonly CMakeDocument _Document;

	public SourceGroupEditor(CMakeDocument document)
	{
		_Document = document;
	}

	public IEnumerable<SourceGroup> Groups => _Document.Statements
		.Where(x => x.Name.ToLower() == Command && !x.IsDeleted && x.Arguments.Count > 0 && x.Arguments[0].Text != "TREE")
		.Select(x => new SourceGroup(x));

	static string Normalize(string name) => name.Replace('\\', '/');

	/// <summary>
	/// The group with this name ('/' and '\' both separate nested groups); with create, a missing
	/// one is added below the last source_group statement (or at the end of the file). Otherwise a
	/// missing group is returned with Exists false.
	/// </summary>
	public SourceGroup GetOrCreateGroup(string name, bool create)
	{
		SourceGroup existing = Groups.FirstOrDefault(x => Normalize(x.Name) == Normalize(name));
		if (existing.Exists || !create)
			return existing;

		CMakeStatement last = Groups.LastOrDefault().Statement;
		CMakeStatement statement = _Document.InsertStatement2(InsertPosition.After, last, new BuildRequest(Command, name), out int unused);
		return new SourceGroup(statement);
	}

	public struct SourceGroup
	{
		public readonly CMakeStatement Statement;

		public SourceGroup(CMakeStatement statement)
		{
			Statement = statement;
		}

		public bool Exists => Statement != null;

		public string Name => Statement?.Arguments[0].Text;

		/// <summary>
		/// The values after FILES, up to the next keyword; null for a group without FILES.
		/// </summary>
		public string[] Files
		{
			get
			{
				int start = FilesStart;
				if (start < 0)
					return null;
				return Statement.Arguments.Skip(start).TakeWhile(x => x.Text != "REGULAR_EXPRESSION").Select(x => x.Text).ToArray();
			}
		}

		int FilesStart
		{
			get
			{
				int index = Statement.Arguments.TakeWhile(x => x.Text != FilesKeyword).Count();
				return index < Statement.Arguments.Count ? index + 1 : -1;
			}
		}

		public void Rename(string newName)
		{
			Statement.Arguments[0] = new CMakeArgument.CMakeArgumentValue(newName, true);
		}

		/// <summary>
		/// Adds the files that the group does not list yet, after its last file.
		/// </summary>
		public void AddFiles(IEnumerable<string> files, bool commit)
		{
			if (FilesStart < 0)
				Statement.Arguments.Insert(Statement.Arguments.Count, FilesKeyword);
			foreach (string file in files)
			{
				string[] existing = Files;
				if (!existing.Contains(file))
					Statement.Arguments.Insert(FilesStart + existing.Length, file);
			}

			if (commit)
				Statement.SetValue(null);
		}

		/// <summary>
		/// Gives the listed file the new file name (its directory part stays), or removes it when
		/// newName is null.
		/// </summary>
		public void RenameFile(string file, string newName, bool commit)
		{
			int index = Array.IndexOf(Files ?? new string[0], file);
			if (index < 0)
				return;

			index += FilesStart;
			if (newName == null)
				Statement.Arguments.Remove(file);
			else
			{
				int slash = file.LastIndexOf('/');
				Statement.Arguments[index] = new CMakeArgument.CMakeArgumentValue(file.Substring(0, slash + 1) + newName, true);
			}

			if (commit)
				Statement.SetValue(null);
		}
	}
}
