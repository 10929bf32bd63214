/*
 * Edits a semicolon-separated list stored under `key` in the BSP profile's property backend for
 * the selected configuration. Reads drop empty items and are cached. Writes diff the new list
 * against the stored one, issue one Remove edit per dropped item and then one Add per new item,
 * and clear the cache so the next read reloads. When `normalize` is set, items pass through
 * XilinxVitisProject.ExpandRelativeToAbsolutePath, with reverse=false on reading and true on
 * writing.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using System.Security.AccessControl;
using BSPEngine;
using VisualGDBExtensibility;
using VisualGDBExpressions;

internal partial class FlagListSubsystem
{
	class FlagListOption : SettingsNodeBaseImpl, ISettingNode, SettingsViewHost.ISettingsView ///NO_AUTODOC
	{
		readonly FlagListSubsystem owner;
		readonly string key;
		readonly bool normalize;
		string[] cache;

		public FlagListOption(FlagListSubsystem owner, string key, bool normalize) : base(owner)
		{
			this.owner = owner;
			this.key = key;
			this.normalize = normalize;
		}

		RegistryHive BSP => owner.Project.BSPInfo.ProfileInfo;

		string[] ResolveRelativeItems(string[] input, bool reverse)
		{
			if (!normalize || input == null)
				return input;

			string[] ret = new string[input.Length];
			for (int i = 0; i < ret.Length; i++)
				ret[i] = XilinxVitisProject.ExpandRelativeToAbsolutePath(input[i], reverse);
			return ret;
		}

		string[] ReadCurrentList()
		{
			return BSP.PropertyBackend.Read(owner.SelectedConfigurationName, key).SplitRemovingEmpty(';');
		}

		protected override string[] Values
		{
			get
			{
				if (cache == null)
					cache = ResolveRelativeItems(ReadCurrentList(), false);
				return cache;
			}
			set
			{
				if (value == null)
					value = new string[0];

				value = ResolveRelativeItems(value, true);

				var oldValue = ReadCurrentList();
				// Except works on distinct items, so duplicates collapse and a change of order
				// alone produces no edits.
				var added    = value.Except(oldValue).ToArray();
				var removed  = oldValue.Except(value).ToArray();

				foreach (var item in removed)
					BSP.PropertyBackend.Write(owner.SelectedConfigurationName, key, RegistryHive.EditOperation.Remove, item);

				foreach (var item in added)
					BSP.PropertyBackend.Write(owner.SelectedConfigurationName, key, RegistryHive.EditOperation.Add, item);

				cache = null;
			}
		}

		public override string[] ExtraValues => new string[0];
	}
}
