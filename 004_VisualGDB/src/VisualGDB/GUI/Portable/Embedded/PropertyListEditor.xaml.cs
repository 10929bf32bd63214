using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.GUI.Portable.Embedded
{
	/// <summary>
	/// Edits the values of a property list (a debug method's, framework's or device's settings):
	/// one expandable section a group, one editor a property, chosen by the property's type. The
	/// values are keyed by the property's full ID (group ID + property ID), as
	/// PropertyList.GetDefaultPropertyValues gives them.
	/// </summary>
	public partial class PropertyListEditor : UserControl
	{
		public delegate void PropertyChangedHandler(PropertyListEditor sender, PropertyEntry entry, string newValue);

		/// <summary>
		/// Raised when the user changes a property's value (not when Dictionary is assigned).
		/// </summary>
		public event PropertyChangedHandler PropertyChanged;

		PropertyList _PropertyList;
		GroupWrapper[] _Groups = new GroupWrapper[0];
		bool _Assigning;

		public PropertyListEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Setting the list shows its groups with every property at its default value.
		/// </summary>
		public PropertyList PropertyList
		{
			get => _PropertyList;
			set
			{
				_PropertyList = value;
				_Groups = (value?.PropertyGroups ?? new List<PropertyGroup>()).Select(g => new GroupWrapper(this, g)).ToArray();
				groupList.ItemsSource = _Groups;
			}
		}

		/// <summary>
		/// The values by full ID; a property with no value is left out. Assigning sets every
		/// property: one that the dictionary does not name gets its default.
		/// </summary>
		public Dictionary<string, string> Dictionary
		{
			get
			{
				var result = new Dictionary<string, string>();
				foreach (var g in _Groups)
					foreach (var p in g.Properties)
						if (p.Value != null)
							result[g.Group.UniqueID + p.Property.UniqueID] = p.Value;
				return result;
			}
			set
			{
				_Assigning = true;
				try
				{
					foreach (var g in _Groups)
						foreach (var p in g.Properties)
						{
							string v;
							if (value == null || !value.TryGetValue(g.Group.UniqueID + p.Property.UniqueID, out v))
								v = p.Property.GetDefaultValue();
							p.Value = v;
						}
				}
				finally
				{
					_Assigning = false;
				}
			}
		}

		void OnValueChanged(PropertyWrapper wrapper)
		{
			if (!_Assigning)
				PropertyChanged?.Invoke(this, wrapper.Property, wrapper.Value);
		}

		class GroupWrapper : IPropertyGroupWrapper
		{
			public readonly PropertyGroup Group;
			public readonly PropertyWrapper[] Properties;

			public GroupWrapper(PropertyListEditor editor, PropertyGroup group)
			{
				Group = group;
				IsExpanded = !group.CollapsedByDefault;
				Properties = (group.Properties ?? new List<PropertyEntry>()).Select(e => new PropertyWrapper(e)).ToArray();
				foreach (var p in Properties)
				{
					var wrapper = p;
					wrapper.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(PropertyWrapper.Value))
							editor.OnValueChanged(wrapper);
					};
				}
			}

			public string Title => Group.Name;
			public bool HasTitle => !string.IsNullOrEmpty(Group.Name);
			public bool IsExpanded { get; set; }
			public IPropertyWrapper[] FilteredProperties => Properties;
		}
	}
}
