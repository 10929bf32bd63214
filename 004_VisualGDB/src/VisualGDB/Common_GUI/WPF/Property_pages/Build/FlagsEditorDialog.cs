using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// Edits a line of compiler flags (CFLAGS) through a list of known flags (GCCFlags.xml): each
	/// flag of the line that a property of the list stands for (GNUPrefix + value) is shown as that
	/// property's value; the flags that no property takes are kept in a text box and put after the
	/// properties' flags when the line is rebuilt.
	/// </summary>
	class FlagsEditorDialog : Form
	{
		readonly PropertyListEditor _Editor = new PropertyListEditor();
		readonly TextBox _OtherFlags = new TextBox { Dock = DockStyle.Bottom };
		PropertyList _PropertyList;
		string _Value;

		public FlagsEditorDialog()
		{
			Text = "Edit Compiler Flags";
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			Width = 640;
			Height = 520;
			Padding = new Padding(8);

			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);

			Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = _Editor });
			Controls.Add(new Label { Text = "Other flags:", Dock = DockStyle.Bottom, Height = 20 });
			Controls.Add(_OtherFlags);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public PropertyList PropertyList
		{
			get => _PropertyList;
			set
			{
				_PropertyList = value;
				_Editor.PropertyList = value;
				LoadFlags(_Value);
			}
		}

		/// <summary>
		/// The flags line. Reading it rebuilds the line from the properties and the other flags.
		/// </summary>
		public string Value
		{
			get => Compose();
			set
			{
				_Value = value;
				LoadFlags(value);
			}
		}

		void LoadFlags(string flags)
		{
			var rest = (flags ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			var values = new Dictionary<string, string>();
			foreach (var group in _PropertyList?.PropertyGroups ?? new List<PropertyGroup>())
				foreach (var property in group.Properties ?? new List<PropertyEntry>())
					values[group.UniqueID + property.UniqueID] = TakeValue(property, rest);
			_Editor.Dictionary = values;
			_OtherFlags.Text = string.Join(" ", rest);
		}

		/// <summary>
		/// Finds the flag that stands for the property among the flags, removes it and returns the
		/// property's value; with no such flag, the value of the property's unset state (a check
		/// box's "false" value, a choice's empty entry, an empty text).
		/// </summary>
		static string TakeValue(PropertyEntry property, List<string> flags)
		{
			string prefix = property.GNUPrefix ?? "";
			string[] known = null;
			if (property is PropertyEntry.Boolean b)
				known = new[] { b.ValueForTrue, b.ValueForFalse };
			else if (property is PropertyEntry.Enumerated e && !e.AllowFreeEntry)
				known = e.SuggestionList?.Select(s => s.InternalValue).ToArray();

			for (int i = 0; i < flags.Count; i++)
			{
				if (!flags[i].StartsWith(prefix) || flags[i].Length == prefix.Length && prefix != "")
					continue;
				string value = flags[i].Substring(prefix.Length);
				if (known != null ? known.Contains(value) && value != "" : prefix != "")
				{
					flags.RemoveAt(i);
					return value;
				}
			}

			if (property is PropertyEntry.Boolean unset)
				return unset.ValueForFalse ?? "";
			if (property is PropertyEntry.Enumerated choice)
				return choice.SuggestionList?.FirstOrDefault(s => string.IsNullOrEmpty(s.InternalValue))?.InternalValue ?? "";
			return "";
		}

		string Compose()
		{
			var flags = new List<string>();
			var values = _Editor.Dictionary;
			foreach (var group in _PropertyList?.PropertyGroups ?? new List<PropertyGroup>())
				foreach (var property in group.Properties ?? new List<PropertyEntry>())
					if (values.TryGetValue(group.UniqueID + property.UniqueID, out var value) && !string.IsNullOrEmpty(value))
						flags.Add((property.GNUPrefix ?? "") + value);
			if (!string.IsNullOrWhiteSpace(_OtherFlags.Text))
				flags.Add(_OtherFlags.Text.Trim());
			return string.Join(" ", flags);
		}
	}
}
