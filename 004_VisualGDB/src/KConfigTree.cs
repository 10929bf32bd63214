/*
 * Provides two kinds of configuration tree nodes over a shared context: a choice among several
 * options and a menu that can be checked. A choice's selection is either explicit or taken from
 * its default expression when that yields exactly one entry. Changing the selection writes values
 * into the context and records whether they differ from the initial values. A menu node
 * recursively builds child nodes for its submenus, visible options and visible choices, and
 * registers every symbol with the context on the way.
 */
using System.Linq;
using VisualGDB.GUI.Portable.Common.Models;
using MeldeTia.Trees.Presentable;

public partial class KConfigTree : ObservableBase
{
    public partial class ChoiceConfigNode : KConfigNode, IKConfigChoiceNode, IPresentableTreeNodeWithHighlightBlocks, ITreeItem, IChangeNotifier2, IKConfigNodeWithFavoriteFlag, IConfigSymbolNode
    {
        public partial class ChoiceItem
        {
            public ChoiceItem(ConfigSymbol choice, McuMessage resolver)
            {
                Choice = choice;
                Resolver = resolver;
            }

            public override string ToString()
            {
                // Falls back to "???" when the option has no translated prompt for the resolver.
                return Choice.GetTranslatedPromptFor(Resolver) ?? "???";
            }
        }

        /// <summary>
        /// Prefixes the entry name, e.g. entry "FOO" gives "CONFIG_FOO".
        /// </summary>
        public string SymbolName => "CONFIG_" + Entry.Name;

        public string Help => Entry?.Help;

        protected override ConfigValueKind ValueKind => Entry.Kind;

        public ChoiceItem[] Items => _items;

        public ChoiceItem SelectedItem
        {
            get
            {
                if (_explicitSelection != null)
                    return _explicitSelection;

                // The default is re-evaluated against the current context on each read, so it
                // tracks changes to other symbols until an explicit selection exists.
                SerializedChoice c = Entry.Default.Evaluate(Context);
                // Only a default that resolves to exactly one entry selects an item, matched by
                // option name.
                if (c?.Entries?.Length == 1)
                    return Items.FirstOrDefault(a => a.Choice.Name == c.Entries[0].Value);
                return _explicitSelection;
            }
            set
            {
                if (_explicitSelection == value)
                    return;

                // With a DependsOn symbol, the selection is stored as that symbol's string value
                // (the chosen option's name, or null).
                if (Entry.DependsOn != null)
                {
                    string selectedName = value?.Choice?.Name;
                    ConfigValue selectedValue = selectedName != null ? new ConfigValue(selectedName, ConfigValueType.String) : null;
                    Context.WriteConfigString(Entry.DependsOn, selectedValue);
                    _isModified = _initialValues.TryWrite(Entry.Name, selectedValue);
                }
                else
                {
                    // Without DependsOn, each option is its own bool symbol: the previous one is
                    // cleared to false and the new one set to true.
                    string prevEntry = _explicitSelection?.Choice?.Name;
                    string newEntry = value?.Choice?.Name;
                    Context.WriteConfigString(prevEntry, ConfigValue.FromBool(false));
                    Context.WriteConfigString(newEntry, ConfigValue.FromBool(true));
                    // Both writes into _initialValues always run; either one changing counts
                    // as modified.
                    _isModified = _initialValues.TryWrite(prevEntry, ConfigValue.FromBool(false)) | _initialValues.TryWrite(newEntry, ConfigValue.FromBool(true));
                }
                _explicitSelection = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }
    }

    public partial class MenuConfigNode : KConfigNode, IKConfigMenuNode, IKConfigNodeWithFavoriteFlag, IConfigSymbolNode
    {
        /// <summary>
        /// Null when the menu has no symbol; otherwise the symbol name with the "CONFIG_" prefix.
        /// </summary>
        public string SymbolName
        {
            get
            {
                if (_menu?.Symbol == null)
                    return null;
                return "CONFIG_" + _menu.Symbol.Name;
            }
        }

        public string Help => _menu?.Symbol?.Help;

        protected override ConfigValueKind ValueKind => new ConfigValueKind(_menu.KindName);

        /// <summary>
        /// Only a menu whose symbol is a bool shows a checkbox.
        /// </summary>
        public bool HasCheckbox => _menu.Symbol?.Type == ConfigValueType.Bool;

        /// <summary>
        /// A menu with a symbol is inactive while unchecked; a menu without a symbol is never
        /// inactive on this basis.
        /// </summary>
        protected override bool IsInactive => _menu.Symbol != null && !IsChecked;

        public bool IsChecked
        {
            // An unset or unknown symbol reads as unchecked.
            get => Context.ReadConfigValue(_menu.Symbol?.Name)?.BoolValue ?? false;
            set
            {
                Context.WriteConfigString(_menu.Symbol?.Name, ConfigValue.FromBool(value));
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// The label is the symbol's translated prompt when there is one, otherwise the menu title
        /// with surrounding double quotes trimmed.
        /// </summary>
        public MenuConfigNode(KConfigTree tree, McuMessage context, ConfigMenu menu) : base(tree, context, menu.Symbol?.GetTranslatedPromptFor(context) ?? menu.Title.Trim('"'), null)
        {
            _menu = menu;
            context.Register(menu.Symbol);
            foreach (ConfigItem item in menu.Items)
            {
                // Every symbol item is registered with the context, including hidden ones that get
                // no node.
                if (item is ConfigSymbolBase symbol)
                    context.Register(symbol);

                // Submenus are always added and recurse through this constructor; options and
                // choices get nodes only when visible.
                if (item is ConfigMenu submenu)
                    ChildNodes.Add(new MenuConfigNode(tree, context, submenu));
                else if (item is ConfigSymbol option && option.IsVisible)
                    ChildNodes.Add(new SymbolConfigNode(tree, context, option));
                else if (item is ConfigChoice choice && choice.IsVisible)
                    ChildNodes.Add(new ChoiceConfigNode(tree, context, choice));
            }
        }

        internal void ToggleExpanded()
        {
            // Flips the current expansion state.
            SetIsExpandedFromGUIThread(!IsExpanded, ItemState.ExpansionMode);
        }
    }
}
