/*
 * Keeps an editable list of text entries as typed items and sends the re-serialized list back
 * through a callback after each change. Each entry's item class is picked from the list kind, and
 * each class parses its text into fields and rebuilds it in ToString. Setting an item's fields
 * calls back into the model, which rebuilds the whole list with ToArray and hands it to the
 * callback. The constructor suppresses that callback while it parses the initial entries.
 * Selection arrives from the view through UpdateSelection, and the selection-based commands act on
 * that stored snapshot.
 */
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public class ExpandableListEditingModel : INotifyPropertyChanged
    {
        public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();

        /// <summary>
        /// Chooses the item class in Item.Create and, for FolderWithRelFlag, the default
        /// relative-path mode.
        /// </summary>
        private ListType _Type;
        /// <summary>
        /// Only used by ToString to join the entries; the callback receives them unjoined.
        /// </summary>
        private char _Separator;
        private Action<string[]> _UpdateText;
        private readonly Func<string, bool, string> _TransformPath;
        /// <summary>
        /// Factory used only for ListType.Custom, so it must be non-null for that kind.
        /// </summary>
        private readonly Func<string, ExpandableListEditingModel, Item.CustomItemBase> _CreateCustomItem;
        /// <summary>
        /// Snapshot of the view's selection, taken in UpdateSelection; it stays null until that
        /// first call, and the commands that use it do nothing or nothing useful before then.
        /// </summary>
        private Item[] _SelectedItems;

        /// <summary>
        /// Items built here call RebuildOriginalText from their setters, but _Initialized is still
        /// false, so the callback does not fire while parsing; a null array just gives an empty
        /// list.
        /// </summary>
        public ExpandableListEditingModel(string[] array, ListType type, char separator, Action<string[]> updateText, Func<string, bool, string> transformPath, Func<string, ExpandableListEditingModel, Item.CustomItemBase> createCustomItem)
        {

            _Type = type;
            _Separator = separator;
            _UpdateText = updateText;
            _TransformPath = transformPath;
            _CreateCustomItem = createCustomItem;
            if (array != null)
                foreach (var i in array)
                    Items.Add(Item.Create(i, this));

            _Initialized = true;
        }

        /// <summary>
        /// Returns null when no transformer was supplied, and the caller then keeps the old text.
        /// </summary>
        private string TranslatePath(string oldValue, bool toRelative)
        {
            return _TransformPath?.Invoke(oldValue, toRelative);
        }

        /// <summary>
        /// The new item is created empty and in edit mode and placed at the end. Making it the
        /// selected index lets the view focus it right away.
        /// </summary>
        internal void Add()
        {
            var newItem = Item.Create("", this);
            newItem.IsEditing = true;
            Items.Add(newItem);
            SelectedIndex = Items.Count - 1;
            UpdateText();
        }

        private bool _Initialized;

        /// <summary>
        /// Every change path calls this. It stays silent until the constructor has finished.
        /// </summary>
        private void UpdateText()
        {
            if (_Initialized)
                _UpdateText?.Invoke(ToArray());
        }

        public string[] ToArray() => Items.Select(i => i.ToString()).ToArray();
        /// <summary>
        /// For example, entries "a" and "b" with separator ';' give "a;b".
        /// </summary>
        public override string ToString() => string.Join(new string(_Separator, 1), ToArray());

        /// <summary>
        /// lastIndex ends up as the position of the last removed item, which after removal holds
        /// the item that followed it. For example, with [a,b,c] and selection [b], index 1 is
        /// removed and index 1 (c) is selected. Removing c instead leaves lastIndex 2 equal to
        /// Count, so the selection is left alone. With no selection, index 0 is selected if the
        /// list is not empty.
        /// </summary>
        internal void RemoveSelection()
        {
            int lastIndex = 0;
            if (_SelectedItems != null)
                foreach (var i in _SelectedItems)
                {
                    int index = Items.IndexOf(i);
                    if (index != -1)
                    { Items.RemoveAt(index); lastIndex = index; }
                }
            UpdateText();
            if (lastIndex < Items.Count)
                SelectedIndex = lastIndex;
        }

        /// <summary>
        /// Only the first selected item enters edit mode because of the break.
        /// </summary>
        internal void EditSelection()
        {
            if (_SelectedItems != null)
                foreach (var i in _SelectedItems)
                {
                    i.IsEditing = true;
                    break;
                }
        }

        /// <summary>
        /// An item moves only when its neighbour in that direction is not selected, so a contiguous
        /// block moves as one and a block already at the edge stays. For example, [a,b,c,d] with
        /// {b,c} moved up: b swaps with a to give [b,a,c,d], then c swaps with a to give [b,c,a,d].
        /// </summary>
        internal void MoveSelection(bool up)
        {
            HashSet<Item> selection = new HashSet<Item>();
            if (_SelectedItems == null)
                return;
            foreach (var i in _SelectedItems) selection.Add(i);

            if (up)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    var item = Items[i];
                    if (selection.Contains(item))
                        if (i > 0 && !selection.Contains(Items[i - 1]))
                            Items.Move(i, i - 1);
                }
            }
            else
            {
                // Starts at Count-2 because the last item cannot move down, and scanning bottom-up
                // keeps each moved item from being visited again.
                for (int i = Items.Count - 2; i >= 0; i--)
                {
                    var item = Items[i];
                    if (selection.Contains(item))
                        if (i < Items.Count - 1 && !selection.Contains(Items[i + 1]))
                            Items.Move(i, i + 1);
                }
            }
            UpdateText();
        }

        /// <summary>
        /// allSelectedItems must not be null, while removedItems may be; items leaving the
        /// selection drop out of edit mode.
        /// </summary>
        internal void UpdateSelection(IList allSelectedItems, IList removedItems)
        {
            _SelectedItems = allSelectedItems.OfType<Item>().ToArray();
            if (removedItems != null)
                foreach (var i in removedItems.OfType<Item>())
                    i.IsEditing = false;
        }

        public bool RelativePathsByDefault => (_Type == ListType.FolderWithRelFlag);

        public event PropertyChangedEventHandler PropertyChanged;
        private int _SelectedIndex;

        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, so setting the same
        /// index again still notifies the view.
        /// </summary>
        public int SelectedIndex
        {
            get => _SelectedIndex;
            set
            { _SelectedIndex = value; OnPropertyChanged(nameof(SelectedIndex)); }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Drop handler. Each dragged item is removed first, and pos is lowered for every removed
        /// item that was before it, so pos still points at the same neighbour. For example,
        /// [a,b,c,d] with a dropped at 3 gives pos 2 and [b,c,a,d]. The items are then reinserted
        /// in lst order at the clamped position.
        /// </summary>
        public void MoveItems(IList lst, int pos)
        {
            List<Item> items = new List<Item>();
            if (_SelectedItems == null)
                return;
            foreach (var i in lst.OfType<Item>().ToArray())
            {
                int oldIndex = Items.IndexOf(i);
                if (oldIndex != -1)
                {
                    if (pos > oldIndex)
                        pos--;
                    Items.RemoveAt(oldIndex);
                    items.Add(i);
                }
            }
            if (pos < 0)
                pos = 0;
            if (pos > Items.Count)
                pos = Items.Count;
            foreach (var i in items)
                Items.Insert(pos++, i);

            UpdateText();
        }

        internal bool IsEditingAnyElements()
        {
            foreach (var i in Items)
                if (i.IsEditing)
                    return true;
            return false;
        }

        /// <summary>
        /// Base for every list entry. Each subclass parses one raw string in its constructor and
        /// rebuilds that string in ToString.
        /// </summary>
        public abstract class Item : IExpandableListEditorItemBase, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private bool _IsEditing;

            public abstract override string ToString();
            private readonly ExpandableListEditingModel _Context;

            protected Item(ExpandableListEditingModel ctx)
            {
                _Context = ctx;
            }

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            }
            public bool IsEditing
            {
                get => _IsEditing;
                set
                { _IsEditing = value; OnPropertyChanged(nameof(IsEditing)); }
            }

            /// <summary>
            /// Pushes the whole list, not just this item, through the model's callback.
            /// </summary>
            protected void RebuildOriginalText()
            {
                _Context.UpdateText();
            }

            /// <summary>
            /// Dispatches on the owning model's list kind. Custom items come from the model's
            /// factory, and any other value throws.
            /// </summary>
            public static Item Create(string text, ExpandableListEditingModel ctx)
            {
                switch (ctx._Type)
                {
                    case ListType.String:
                        return new PlainString(ctx, text);
                    case ListType.Variable:
                        return new KeyValue(ctx, text);
                    case ListType.File:
                        return new File(ctx, text);
                    case ListType.Folder:
                        return new Folder(ctx, text);
                    case ListType.FolderWithRelFlag:
                        return new FolderWithRelFlag(ctx, text);
                    case ListType.StringWithFlag:
                        return new StringWithFlag(ctx, text);
                    case ListType.StringWithOptionalMinus:
                        return new StringWithOptionalMinus(ctx, text);
                    case ListType.Custom:
                        return ctx._CreateCustomItem(text, ctx);
                    default:
                        throw new Exception("Invalid list type: " + ctx._Type);
                }
            }

            public void OnDoubleClick()
            {
                IsEditing = true;
            }

            public class PlainStringBase : Item, IExpandableListEditorTextItemBase
            {

                private string _Text;

                /// <summary>
                /// Goes through the Text setter, so construction also triggers RebuildOriginalText.
                /// </summary>
                public PlainStringBase(ExpandableListEditingModel ctx, string text) : base(ctx)
                {
                    Text = text;
                }

                public string Text
                {
                    get => _Text;
                    set
                    {
                        _Text = value;
                        OnPropertyChanged(nameof(Text));
                        RebuildOriginalText();
                    }
                }

                public override string ToString() => Text;
            }

            public class PlainString : PlainStringBase, IExpandableListEditorPlainStringItem
            {
                public PlainString(ExpandableListEditingModel ctx, string text) : base(ctx, text)
                { }
            }

            public class File : PlainStringBase, IExpandableListEditorFileItem
            {
                public File(ExpandableListEditingModel ctx, string text) : base(ctx, text)
                { }
            }

            public class Folder : PlainStringBase, IExpandableListEditorFolderItem
            {
                public Folder(ExpandableListEditingModel ctx, string text) : base(ctx, text) { }
            }

            public class FolderWithRelFlag : PlainStringBase, IExpandableListEditorFolderWithRelFlagItem
            {
                /// <summary>
                /// Without text, the model default applies. With text, the path counts as relative
                /// unless it starts with '/' or '\' or has ':' as its second character. For
                /// example, "C:\x" and "/x" are absolute, while "src" is relative.
                /// </summary>
                public FolderWithRelFlag(ExpandableListEditingModel ctx, string text) : base(ctx, text)
                {
                    if (!string.IsNullOrEmpty(text))
                        _RequestRelativePaths = !text.StartsWith("/") && !text.StartsWith("\\") && (text.Length < 2 || text[1] != ':');
                    else
                        _RequestRelativePaths = ctx.RelativePathsByDefault;
                }

                private bool _RequestRelativePaths;

                /// <summary>
                /// Changing the flag rewrites Text through the model's transformer and keeps the
                /// old text if that gives null. Text is changed before the flag, so the rebuilt
                /// list already has the converted path.
                /// </summary>
                public bool RequestRelativePaths
                {
                    get => _RequestRelativePaths;
                    set
                    {
                        if (value == _RequestRelativePaths)
                            return;
                        var oldValue = this.Text;
                        this.Text = _Context.TranslatePath(oldValue, value) ?? oldValue;
                        _RequestRelativePaths = value;
                        OnPropertyChanged(nameof(RequestRelativePaths));
                    }
                }
            }
            /// <summary>
            /// "+x" gives Flag true and "-x" gives false, with Text "x" in both cases. Text with no
            /// prefix leaves Flag false, so "x" comes back as "-x".
            /// </summary>
            public class StringWithFlag : Item, IExpandableListEditorStringWithFlagItem
            {

                private string _Text;
                private bool _Flag;

                public StringWithFlag(ExpandableListEditingModel ctx, string text) : base(ctx)
                {
                    if (text.StartsWith("+"))
                    {
                        Text = text.Substring(1);
                        Flag = true;
                    }
                    else if (text.StartsWith("-"))
                    {
                        Text = text.Substring(1);
                        Flag = false;
                    }
                    else
                        Text = text;
                }

                public string Text
                {
                    get => _Text;
                    set { _Text = value; OnPropertyChanged(nameof(Text)); RebuildOriginalText(); }
                }

                public bool Flag
                {
                    get => _Flag;
                    set { _Flag = value; OnPropertyChanged(nameof(Flag)); RebuildOriginalText(); }
                }

                public override string ToString() => (Flag ? "+" : "-") + Text;
            }

            /// <summary>
            /// Only a leading '-' clears Flag, and ToString writes no '+', so "x" and "-x" both
            /// come back unchanged.
            /// </summary>
            public class StringWithOptionalMinus : Item, IExpandableListEditorStringWithOptionalMinusItem
            {

                private string _Text;
                private bool _Flag;

                public StringWithOptionalMinus(ExpandableListEditingModel ctx, string text) : base(ctx)
                {
                    if (text.StartsWith("-"))
                    {
                        Text = text.Substring(1);
                        Flag = false;
                    }
                    else
                    {
                        Text = text;
                        Flag = true;
                    }
                }

                public string Text
                {
                    get => _Text;
                    set { _Text = value; OnPropertyChanged(nameof(Text)); RebuildOriginalText(); }
                }

                public bool Flag
                {
                    get => _Flag;
                    set { _Flag = value; OnPropertyChanged(nameof(Flag)); RebuildOriginalText(); }
                }

                public override string ToString() => (Flag ? "" : "-") + Text;
            }

            public abstract class CustomItemBase : Item, IExpandableListEditorCustomItem
            {
                public CustomItemBase(ExpandableListEditingModel ctx) : base(ctx)
                { }
            }

            /// <summary>
            /// Splits at the first '=', so "A=B=C" gives Key "A" and Value "B=C". Without '=',
            /// Value stays null.
            /// </summary>
            public class KeyValue : Item, IExpandableListEditorKeyValueItem
            {

                private string _Key;
                private string _Value;

                public string Key
                {
                    get => _Key;
                    set
                    {
                        _Key = value;
                        RebuildOriginalText();
                        OnPropertyChanged(nameof(Key));
                    }
                }

                public string Value
                {
                    get => _Value;
                    set
                    {
                        _Value = value;
                        RebuildOriginalText();
                        OnPropertyChanged(nameof(Value));
                    }
                }


                public KeyValue(ExpandableListEditingModel ctx, string text) : base(ctx)
                {
                    int eq = text.IndexOf('=');
                    if (eq == -1)
                        Key = text;
                    else
                    {
                        Key = text.Substring(0, eq);
                        Value = text.Substring(eq + 1);
                    }
                }

                /// <summary>
                /// An empty or null Value drops the '=', so "A=" comes back as "A".
                /// </summary>
                public override string ToString()
                {
                    if (string.IsNullOrEmpty(Value))
                        return Key;
                    return Key + "=" + Value;
                }
            }
        }
    }
}
