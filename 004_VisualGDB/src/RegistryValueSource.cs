using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal partial class RegistryValueSource : IStatementList<ProjectItem, ProjectItem.Factory>, IItemIndex, IDisposable, IConditionalInvoker, IReadableSettings
{
	/// <summary>
	/// The settings of one Vitis app (the section is the app's name), read and written through
	/// the project's XSCT session: one item a setting that a property rule names.
	/// </summary>
	public readonly XilinxVitisProject Project;
	public readonly string SectionName;
	readonly List<ProjectItem> _Items = new List<ProjectItem>();

	public RegistryValueSource(XilinxVitisProject project, string sectionName)
	{
		Project = project;
		SectionName = sectionName;
	}

	public IEnumerable<ProjectItem> Statements => _Items;

	public ProjectItem GetStatement(int index) => _Items[index];

	/// <summary>
	/// The settings of an app are all there is to it: the item of a setting is made the first
	/// time a rule names it and found again after that, wherever the rule asks to insert it.
	/// </summary>
	public ProjectItem InsertStatement2(InsertPosition position, ProjectItem anchor, ProjectItem.Factory args, out int index)
	{
		index = _Items.FindIndex(i => i.Name == args.Name);
		if (index == -1)
		{
			index = _Items.Count;
			_Items.Add(new ProjectItem(args.Name, this, Project) { Kind = args.Kind });
		}
		return _Items[index];
	}

	/// <summary>
	/// The values are read again from the workspace the next time they are asked for.
	/// </summary>
	public void Synchronize()
	{
		foreach (var item in _Items)
			item.Reset();
	}

	public void Dispose()
	{
		_Items.Clear();
	}

	/// <summary>
	/// A setting is changed only through a running XSCT session; without one the action is not
	/// run and the setting stays as it was.
	/// </summary>
	public bool TryInvoke(object target, Action action)
	{
		if (Project.XsctInstance == null)
			return false;
		action();
		return true;
	}

	public string GetValue(string section, string name) => Project.XsctInstance.Settings.GetValue(section, name);

	internal VariableModel.IPropertyContainer CreateValue(string name, ProjectItem.ItemKind kind)
	{
		if (kind == ProjectItem.ItemKind.SpaceList)
			return new SpaceListValue(this, name);
		return new SemicolonListValue(this, name, kind == ProjectItem.ItemKind.PathList);
	}

	/// <summary>
	/// Exposes a setting stored as a semicolon-separated list; when translatePaths is set, items
	/// are converted between stored and displayed path forms.
	/// </summary>
	private class SemicolonListValue : ValueProviderBase, VariableModel.IArrayHolder, VariableModel.IPropertyContainer
	{
		readonly RegistryValueSource owner;
		readonly string name;
		readonly bool translatePaths;
		string[] cachedItems;

		public SemicolonListValue(RegistryValueSource owner, string name, bool translatePaths) : base(owner)
		{
			this.owner = owner;
			this.name = name;
			this.translatePaths = translatePaths;
		}

		private XsctSession Model
		{
			get { return owner.Project.XsctInstance; }
		}

		/// <summary>
		/// Returns the input array unchanged, not a copy, when translation is off or items is null.
		/// </summary>
		private string[] TranslatePaths(string[] items, bool toStored)
		{
			if (!translatePaths || items == null)
				return items;

			string[] result = new string[items.Length];
			for (int i = 0; i < result.Length; i++)
				result[i] = XilinxVitisProject.AdjustPathForEclipse(items[i], toStored);
			return result;
		}

		private string[] ReadItems()
		{
			return DataExtensions.SplitRemovingEmpty(Model.Settings.GetValue(owner.SectionName, name), new char[] { ';' });
		}

		protected override string[] Items
		{
			get
			{
				if (cachedItems == null)
					cachedItems = TranslatePaths(ReadItems(), false);
				return cachedItems;
			}
			set
			{
				// A null value clears the list: every current item is removed.
				if (value == null)
					value = new string[0];
				value = TranslatePaths(value, true);
				string[] current = ReadItems();
				string[] added = value.Except(current).ToArray();
				// ToArray takes the removal set before any change is applied to the settings.
				foreach (string item in current.Except(value).ToArray())
					Model.UpdateApplicationProperties(owner.SectionName, name, XsctSession.ChangeKind.Remove, item);
				foreach (string item in added)
					Model.UpdateApplicationProperties(owner.SectionName, name, XsctSession.ChangeKind.Add, item);
				cachedItems = null;
			}
		}

		public override string[] DefaultItems
		{
			get { return new string[0]; }
		}
	}

	/// <summary>
	/// Space-separated list setting; unlike the semicolon list, a write replaces the whole value at
	/// once.
	/// </summary>
	private class SpaceListValue : ValueProviderBase, VariableModel.IArrayHolder, VariableModel.IPropertyContainer
	{
		readonly RegistryValueSource owner;
		readonly string name;
		string[] cachedItems;

		public SpaceListValue(RegistryValueSource owner, string name) : base(owner)
		{
			this.owner = owner;
			this.name = name;
		}

		private XsctSession Model
		{
			get { return owner.Project.XsctInstance; }
		}

		protected override string[] Items
		{
			get
			{
				if (cachedItems == null)
					cachedItems = DataExtensions.SplitRemovingEmpty(Model.Settings.GetValue(owner.SectionName, name), new char[] { ' ' });
				return cachedItems;
			}
			set
			{
				// A null value is stored as an empty string.
				string joined = string.Join(" ", value ?? new string[0]);
				Model.UpdateApplicationProperties(owner.SectionName, name, XsctSession.ChangeKind.Replace, joined);
				cachedItems = null;
			}
		}

		public override string[] DefaultItems
		{
			get { return new string[0]; }
		}
	}
}
