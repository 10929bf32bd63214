/*
 * Tree nodes for a KConfig configuration. One node edits a choice among options, and one builds a
 * menu with its child nodes. Both read and write the shared ConfigValues and compare against
 * SavedValues to set IsModified. The menu constructor walks the menu's entries, registering every
 * symbol with the document and creating child nodes. Submenus are built recursively, and only
 * visible options and choices get nodes.
 */
using System;
using System.Linq;
using MeldeTia.Trees.Presentable;
using VisualGDB.GUI.Portable.Common.Models;

public partial class KConfigModel : SearchResultsBase
{
	public partial class ChoiceNodeWithOptions : KConfigNode, IKConfigChoiceNode, IPresentableTreeNodeWithHighlightBlocks, IPresentableTreeNode, IPresentableTreeNodeWithToolTip, IKConfigNodeWithFavoriteFlag, IKConfigCommonNode
	{
		public partial class ChoiceOption
		{
			public ChoiceOption(KConfigOption symbol, KConfigDocument doc)
			{
				Symbol = symbol;
				document = doc;
			}

			public override string ToString()
			{
				// "???" is shown when the symbol has no display text for this document.
				return Symbol.GetDisplayText(document) ?? "???";
			}
		}

		public string ConfigSymbol => "CONFIG_" + choice.Name;

		public string Description => choice?.Prompt;

		protected override KConfigSourceReference Source => choice.Location;

		public ChoiceOption[] Items => items;

		public ChoiceOption SelectedItem
		{
			get
			{
				// An explicit selection wins; otherwise the choice's defaults are evaluated
				// against the current values, and an option is returned only when exactly one
				// default symbol results, matched by name.
				if (selectedItem != null)
				{
					return selectedItem;
				}
				var defaults = choice.Defaults.Evaluate(ConfigValues);
				if (defaults?.Symbols?.Length == 1)
				{
					return Items.FirstOrDefault((ChoiceOption item) => item.Symbol.Name == defaults.Symbols[0].Name);
				}
				return selectedItem;
			}
			set
			{
				if (selectedItem == value)
				{
					return;
				}
				// There are two storage modes. A choice with a value variable stores the chosen
				// symbol's name as a string in that variable, and a null selection stores null.
				// Otherwise each option is its own bool symbol, so the previous one is set false
				// and the new one true.
				if (choice.ValueVariable != null)
				{
					string operand = value?.Symbol?.Name;
					SdkConfigValue newValue = (operand != null) ? new SdkConfigValue(operand, ValueKind.String) : null;
					ConfigValues.SetValue(choice.ValueVariable, newValue);
					IsModified = SavedValues.Differs(choice.Name, newValue);
				}
				else
				{
					// The previous name comes from the stored selection only, so it is null until
					// an item has been set on this node.
					string previousName = selectedItem?.Symbol?.Name;
					string newName = value?.Symbol?.Name;
					ConfigValues.SetValue(previousName, SdkConfigValue.FromBool(false));
					ConfigValues.SetValue(newName, SdkConfigValue.FromBool(true));
					// Counts as modified if either affected symbol now differs from its saved
					// value.
					IsModified = SavedValues.Differs(previousName, SdkConfigValue.FromBool(false)) || SavedValues.Differs(newName, SdkConfigValue.FromBool(true));
				}
				selectedItem = value;
				OnPropertyChanged("SelectedItem");
			}
		}
	}
	public partial class KConfigMenu : KConfigNode, IKConfigMenuNode, IKConfigNodeWithFavoriteFlag, IKConfigCommonNode
	{
		public string ConfigSymbol
		{
			get
			{
				if (menu?.Symbol == null)
				{
					return null;
				}
				return "CONFIG_" + menu.Symbol.Name;
			}
		}

		public string Description => menu?.Symbol?.Prompt;

		protected override KConfigSourceReference Source => new KConfigSourceReference(menu.SourceLine);

		public bool HasCheckbox => menu.Symbol?.Kind == ValueKind.Bool;

		/// <summary>
		/// Toggling is allowed only for a menu that has a symbol and is not yet checked.
		/// </summary>
		protected override bool CanToggle => menu.Symbol != null && !IsChecked;

		public bool IsChecked
		{
			get
			{
				// A missing symbol or missing value reads as unchecked.
				return ConfigValues.GetValue(menu.Symbol?.Name)?.BoolValue ?? false;
			}
			set
			{
				ConfigValues.SetValue(menu.Symbol?.Name, SdkConfigValue.FromBool(value));
				OnPropertyChanged("IsChecked");
			}
		}

		public KConfigMenu(KConfigModel model, KConfigDocument document, KConfigMenuDefinition definition)
			: base(model, document, definition.Symbol?.GetDisplayText(document) ?? definition.Title.Trim('"'), null)
		{
			menu = definition;
			document.RegisterSymbol(definition.Symbol);
			foreach (KConfigEntry entry in definition.Entries)
			{
				// Symbols are registered before the visibility checks, so hidden options and
				// choices are still known to the document even though they get no node.
				if (entry is KConfigSymbolBase symbol)
				{
					document.RegisterSymbol(symbol);
				}
				if (entry is KConfigMenuDefinition submenu)
				{
					ChildNodes.Add(new KConfigMenu(model, document, submenu));
					continue;
				}
				if (entry is KConfigOption option && option.IsVisible)
				{
					ChildNodes.Add(new KConfigOptionNode(model, document, option));
					continue;
				}
				if (entry is KConfigChoice choice && choice.IsVisible)
				{
					ChildNodes.Add(new ChoiceNodeWithOptions(model, document, choice));
				}
			}
		}

		internal void ToggleExpanded()
		{
			// Flips the expansion state and marks the change as a user action.
			SetIsExpandedFromGUIThread(!IsExpanded, ExpansionChangeReason.UserAction);
		}
	}
}
