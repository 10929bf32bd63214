/*
 * Property-sheet tree nodes, each binding one setting definition to an editable value. Each node
 * reads and writes its definition through the StoredValue override and decides through IsSameValue
 * whether two values count as equal. The string node is the simplest case. The enum node lazily
 * builds its options and maps names to them. The enum-with-text node also accepts free text that
 * matches no option. The list node presents a string array both as an array and as one
 * separator-joined string, and its editor variant gets per-item editors from a provider.
 */
using System.Collections.Generic;
using MeldeTia.Settings;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;
using Dravidor.GUI.Portable.Lists;
using GardaTec.Settings;

public partial class ConfigPropertySheet : ObservablePropertySheet
{
	private partial class StringSettingNode : SinglePropertyNode<string>, IPresentableStringSetting, IPresentableValueSetting<string>, IPresentableSetting3Unthreaded, IPresentableSetting2Unthreaded, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip
	{
		protected override string StoredValue
		{
			get
			{
				return property.Value;
			}
			set
			{
				property.Value = value;
			}
		}

		/// <summary>
		/// Only a ReadOnlyStringSetting can report read-only; any other string setting, or a
		/// read-only one with no flag, is editable.
		/// </summary>
		public override bool IsReadOnly => (property as SettingDefinitions.ReadOnlyStringSetting)?.IsReadOnly ?? false;

		public StringSettingNode(ObservablePropertySheet sheet, SettingDefinitions.SettingInfo info, SettingDefinitions.StringSetting property)
			: base(sheet, property.Name, info.Title, info.Description)
		{
			this.property = property;
		}

		protected override bool IsSameValue(string a, string b)
		{
			// Null and the empty string count as the same value, so clearing a field to "" does
			// not register as a change from an unset value.
			return (a ?? "") == (b ?? "");
		}
	}

	private partial class EnumSettingNode : SinglePropertyNode<string>, IPresentableEnumSetting, IPresentableSetting3Unthreaded, IPresentableSetting2Unthreaded, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip
	{
		/// <summary>
		/// The options array is built on first access, not in the constructor.
		/// </summary>
		public SettingOption[] Values
		{
			get
			{
				EnsureValues();
				return values;
			}
		}

		public virtual SettingOption SelectedValue
		{
			get
			{
				EnsureValues();
				// An explicitly set option wins; otherwise the option is looked up by the node's
				// current Value, with a null Value looked up under "".
				SettingOption k = selectedValue;
				if (k == null)
				{
					k = valuesByName.GetOrDefault(Value ?? "");
				}
				return k;
			}
			set
			{
				selectedValue = value;
				// Setting null clears the remembered option but leaves Value as it was.
				if (value != null)
				{
					Value = value.Value;
				}
			}
		}

		protected override string StoredValue
		{
			get
			{
				return property.Value;
			}
			set
			{
				property.Value = value;
			}
		}

		/// <summary>
		/// Builds the options once: a null Values array gives an empty list, and each option is
		/// also stored in valuesByName under its name, with a null name keyed as "".
		/// </summary>
		private void EnsureValues()
		{
			if (values == null)
			{
				List<SettingOption> list = new List<SettingOption>();
				SettingDefinitions.EnumValue[] array = property.Values ?? new SettingDefinitions.EnumValue[0];
				foreach (SettingDefinitions.EnumValue enumValue in array)
				{
					SettingOption item = (valuesByName[enumValue.Name ?? ""] = new SettingOption(enumValue.Name, enumValue.ToString()));
					list.Add(item);
				}
				values = list.ToArray();
			}
		}

		protected override bool IsSameValue(string a, string b)
		{
			// Treats the default option's value and its display text as equal, but only in this
			// order: a must be the value and b the display text.
			if (b == defaultChoice.ToString() && a == defaultChoice.Value)
			{
				return true;
			}
			return (a ?? "") == (b ?? "");
		}
	}

	private partial class EnumTextSettingNode : EnumSettingNode, IPresentableEnumSettingWithCustomText, IPresentableEnumSetting, IPresentableSetting3Unthreaded, IPresentableSetting2Unthreaded, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip
	{
		public string TextValue
		{
			get
			{
				return customText ?? (SelectedValue?.ToString());
			}
			set
			{
				// Text identical to the selected option's display text is not stored as custom
				// text, so typing an option's label keeps the option selection intact.
				if (!(value == SelectedValue?.ToString()))
				{
					customText = value;
					base.Value = value;
				}
			}
		}

		public override SettingOption SelectedValue
		{
			get
			{
				return base.SelectedValue;
			}
			set
			{
				base.SelectedValue = value;
				// Picking an option discards any custom text and raises TextValue, so the text box
				// shows the option's label again.
				customText = null;
				OnPropertyChanged("TextValue");
			}
		}

		public EnumTextSettingNode(ObservablePropertySheet sheet, SettingDefinitions.SettingInfo info, SettingDefinitions.EnumSetting property)
			: base(sheet, info, property)
		{
		}
	}

	private partial class ListSettingNode : SinglePropertyNode<string[]>, IPresentableListSetting, IPresentableValueSetting<string[]>, IPresentableSetting3Unthreaded, IPresentableSetting2Unthreaded, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip
	{
		public string ValueAsString
		{
			get
			{
				// Joins the items with the separator; a null array shows as an empty string, e.g.
				// ["a","b"] with ';' gives "a;b".
				return string.Join(new string(separator, 1), Value ?? new string[0]);
			}
			set
			{
				// Splits on the separator, so "a;b" becomes ["a","b"]; null text clears the value
				// to null.
				string[] value2 = value?.Split(separator);
				Value = ((value2 == null || value2.Length == 0) ? null : value2);
			}
		}

		public override string[] Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				base.Value = value;
				// Raising ValueAsString keeps the text form in step whenever the array changes.
				OnPropertyChanged("ValueAsString");
			}
		}

		protected override string[] StoredValue
		{
			get
			{
				return property.Values;
			}
			set
			{
				property.Values = value;
				OnPropertyChanged("ValueAsString");
			}
		}

		public ListSettingNode(ObservablePropertySheet sheet, SettingDefinitions.SettingInfo info, SettingDefinitions.ListSetting property)
			: base(sheet, property.Name, info.Title, info.Description)
		{
			this.info = info;
			this.property = property;
			separator = info.ListSeparator;
			// A separator of '\0' means none was configured, so ';' is used.
			if (separator == '\0')
			{
				separator = ';';
			}
		}

		protected override bool IsSameValue(string[] a, string[] b)
		{
			// Arrays are compared element by element rather than by reference.
			return ArrayComparer.AreEqual(a, b, null);
		}
	}

	private partial class ListSettingWithEditorNode : ListSettingNode, IPresentableListSettingWithCustomEditor, IPresentableListSetting, IPresentableValueSetting<string[]>, IPresentableSetting3Unthreaded, IPresentableSetting2Unthreaded, IPresentableSettingNode2, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip
	{
		public object CreateItemEditor(IStringEditingContext context)
		{
			return editorProvider.CreateEditor(context);
		}

		/// <summary>
		/// The provider is wrapped in an EditorListSetting, which then serves as the stored
		/// property for the base list node.
		/// </summary>
		public ListSettingWithEditorNode(ObservablePropertySheet sheet, SettingDefinitions.SettingInfo info, IListItemEditorProvider editorProvider)
			: base(sheet, info, new EditorListSetting(editorProvider))
		{
			this.editorProvider = editorProvider;
		}
	}
}
