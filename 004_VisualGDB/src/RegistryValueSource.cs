using System;
using System.Linq;
using MeldeTia.Tools;

internal partial class RegistryValueSource : IStatementList<ProjectItem, ProjectItem.ItemKind>, IItemIndex, IDisposable, IConditionalInvoker, IReadableSettings
{
	/// <summary>
	/// Exposes a setting stored as a semicolon-separated list; when translatePaths is set, items
	/// are converted between stored and displayed path forms.
	/// </summary>
	private class SemicolonListValue : ValueProviderBase, IValueList, VariableModel.IPropertyContainer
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
			get { return owner.Project.Context.Model; }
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
				result[i] = XilinxVitisProject.TranslatePath(items[i], toStored);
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
	private class SpaceListValue : ValueProviderBase, IValueList, VariableModel.IPropertyContainer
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
			get { return owner.Project.Context.Model; }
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
